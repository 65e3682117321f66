/*
 * Keeps contact history as sealed JSON files under root/history, one per contact ID, and loads all
 * of them into a dictionary at construction. Later changes write through: Save validates a record
 * and writes its file before replacing the dictionary entry, so a failed write leaves memory
 * unchanged. Seen and Merge edit a copy of the stored contact, so the live instance changes only
 * when the save succeeds. Merge mirrors a cloud address book, and thumbnails sit beside each
 * record as separate sealed files.
 */
using System.Text.Json;
using SoldeLin.Client;
using SoldeLin.Compatibility;
namespace SoldeLin.Linux;
public sealed class HistoryStore
{
    private readonly Dictionary<string,Contact> contacts=new();
    private readonly string path;
    public IEnumerable<Contact> Items=>contacts.Values.OrderByDescending(v=>v.Seen).ToArray();
    public HistoryStore(string root)
    {
        path=Path.Combine(root,"history");
        // The history directory is created with owner-only read, write and execute permissions.
        Profile.RejectLink(root);Directory.CreateDirectory(path,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);Profile.RejectLink(path);
        string[] files=Directory.GetFiles(path,"*.sealed");
        // More than 2000 records makes the whole constructor fail rather than load a partial
        // history.
        if(files.Length>2000)throw new InvalidDataException("Слишком много записей истории.");
        foreach(string file in files){
            byte[] bytes=SealedFile.Read(file);
            // The file name must match the record's Id, so a record copied under another contact's
            // name is rejected. The decrypted bytes are cleared even when parsing or validation
            // throws.
            try{Contact? c=JsonSerializer.Deserialize<Contact>(bytes);Validate(c);if(Path.GetFileNameWithoutExtension(file)!=c!.Id)throw new InvalidDataException("Имя записи истории");contacts.Add(c.Id,c);}finally{Crypto.Clear(bytes);}
        }
    }
    private static void Validate(Contact? c){if(c is null||!IdentityMessage.ValidId(c.Id)||c.Name.Length>80||c.RemoteName.Length>256||c.Revision<0)throw new InvalidDataException("Запись истории повреждена.");}
    public void Save(Contact c){Validate(c);byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(c);try{SealedFile.Write(Path.Combine(path,c.Id+".sealed"),bytes);contacts[c.Id]=c;}finally{Crypto.Clear(bytes);}}
    /// <summary>
    /// The remote name is cut to 256 characters so it stays within the limit Validate enforces,
    /// which Save would otherwise reject.
    /// </summary>
    public void Seen(string id,string name){var c=contacts.TryGetValue(id,out var old)?old.Copy():new Contact{Id=id};c.RemoteName=name.Length>256?name[..256]:name;c.Seen=DateTime.UtcNow;Save(c);}
    public void Thumbnail(string id,byte[] png)
    {
        if(!IdentityMessage.ValidId(id)||png.Length>1048576)throw new ArgumentException("Thumbnail bounds");
        SealedFile.Write(Path.Combine(path,id+".thumb"),png);
    }
    public byte[]? Thumbnail(string id)
    {
        return IdentityMessage.ValidId(id)?SealedFile.Read(Path.Combine(path,id+".thumb")):null;
    }
    public void Remove(string id)
    {
        if(!IdentityMessage.ValidId(id))throw new ArgumentException("ID");
        foreach(string suffix in new[]{".sealed",".thumb"}){
            string file=Path.Combine(path,id+suffix);Profile.RejectLink(file);
            if(File.Exists(file))File.Delete(file);
        }
        contacts.Remove(id);
    }
    public void Merge(Dictionary<string,object?> cloud){
        var live=new HashSet<string>();
        // A repeated ID throws partway through, after the earlier rows have already been saved.
        foreach(var row in AccountJson.Rows(cloud,"contacts")){var id=AccountJson.Text(row,"id");if(!live.Add(id))throw new InvalidDataException("Повторяющийся ID адресной книги.");var c=contacts.TryGetValue(id,out var old)?old.Copy():new Contact{Id=id};c.Name=AccountJson.Text(row,"name");c.Favorite=AccountJson.Flag(row,"favorite");c.InBook=true;c.Revision=AccountJson.Number(row,"revision",0);Save(c);}
        // The query is copied to an array first because Save writes into contacts while the loop
        // runs. Contacts missing from the cloud list stay in history but lose their book, favorite
        // and revision state.
        foreach(var c in contacts.Values.Where(c=>c.InBook&&!live.Contains(c.Id)).Select(c=>c.Copy()).ToArray()){c.InBook=false;c.Favorite=false;c.Revision=0;Save(c);}
    }
}
/// <summary>
/// Display falls back from Name to RemoteName to Id, skipping blank values. Copy is shallow, which
/// is enough because every member is a string or a value type.
/// </summary>
public sealed class Contact{public string Id{get;set;}="";public string Name{get;set;}="";public string RemoteName{get;set;}="";public bool Favorite{get;set;}public bool InBook{get;set;}public long Revision{get;set;}public DateTime Seen{get;set;}public string Display=>!string.IsNullOrWhiteSpace(Name)?Name:!string.IsNullOrWhiteSpace(RemoteName)?RemoteName:Id;internal Contact Copy()=>(Contact)MemberwiseClone();}
