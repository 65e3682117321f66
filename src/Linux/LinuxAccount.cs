/*
 * Holds one signed-in account session for a Linux profile, keeps the session token in a sealed
 * file, and passes account operations to a remote service through a post delegate or a legacy
 * adapter. Login, Restore and AcceptProviderLogin set the token, principal, username and state;
 * Refresh, Contact, Attach and Execute replace the state from server replies. Every method that
 * uses the token runs under one lock, except Public and TryAttach. Property getters read fields
 * with Volatile so callers outside the lock still see the current values.
 */
using System.Text.Json;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;
public sealed class LinuxAccount {
 /// <summary>
 /// Locks are re-entrant, so MoveMail and FinishMove can call Execute while they already hold this
 /// lock.
 /// </summary>
 private readonly object gate=new();
 private readonly AccountTransport? api;
 private readonly LegacyProductionAccountAdapter? adapter;
 private readonly Func<string,object,string?,Dictionary<string,object?>>? post;
 private readonly string file,authority;
 private string? token,principal,username;
 private Dictionary<string,object?> state=new();
 /// <summary>
 /// A session counts as signed in only while token is set; Clear and failed restores leave it null.
 /// </summary>
 public bool SignedIn=>Volatile.Read(ref token)!=null;
 public string Username=>Volatile.Read(ref username)??"";
 public bool Available=>post!=null;
 public Dictionary<string,object?> State=>Volatile.Read(ref state);
 public LinuxAccount(string profile,TlsRoute? route){file=Path.Combine(profile,"account.sealed");
  // Without a route, post, api and adapter stay null, so Available is false, and Restore and Login
  // do nothing or throw.
  if(route!=null){api=new AccountTransport(route);post=(a,d,c)=>api.Post(a,d,c);authority=api.Authority+":legacy-v1";adapter=new(post);}}
 /// <summary>
 /// Uses its own file name and authority, so a saved test session never matches a production one on
 /// Restore.
 /// </summary>
 internal LinuxAccount(string profile,Func<string,object,string?,Dictionary<string,object?>> test){file=Path.Combine(profile,"account-test.sealed");authority="isolated-laboratory";post=test;adapter=new(post);}
 /// <summary>
 /// Accepts exactly 43 characters from letters, digits, '_' and '-'; null is tested as an empty
 /// string and fails.
 /// </summary>
 static bool Token(string? t)=>System.Text.RegularExpressions.Regex.IsMatch(t??"","^[A-Za-z0-9_-]{43}$");
 /// <summary>
 /// Rejects a reply for another user, a reply missing any of the three collections, or a contact
 /// with a bad id or a name over 256 characters.
 /// </summary>
 static void ValidateState(Dictionary<string,object?> value,string owner){
  if(!string.Equals(AccountJson.Text(value,"username",""),owner,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Учётная запись ответа не совпадает с вашей.");
  foreach(var c in new[]{"contacts","devices","numbers"})if(!value.ContainsKey(c))throw new InvalidDataException("Неполный ответ личного кабинета.");
  foreach(var e in AccountJson.Rows(value,"contacts"))if(!IdentityMessage.ValidId(AccountJson.Text(e,"id",""))||AccountJson.Text(e,"name","").Length>256)throw new InvalidDataException("Неверная запись адресной книги.");}
 /// <summary>
 /// Clears the encoded buffer even if the write throws.
 /// </summary>
 void Store(){var b=AccountJson.Encode(new{authority,token,principal,username});try{SealedFile.Write(file,b);}finally{Crypto.Clear(b);}}
 public void Restore(){lock(gate){if(post==null)return;var b=SealedFile.Read(file);if(b==null)return;try{var r=AccountJson.Decode(b);
  // A file saved for another authority is ignored and left on disk, not treated as damaged.
  if(AccountJson.Text(r,"authority","")!=authority)return;var t=AccountJson.Text(r,"token","");var u=AccountJson.Text(r,"username","");
  if(!Token(t)||u.Length<1||u.Length>254)throw new InvalidDataException("Сохранённый вход повреждён.");
  // Fields are set only after the server state passes validation, so a failed restore leaves the
  // account signed out. On a 401 the stale file is deleted; other errors propagate.
  try{adapter!.BindStoredIdentity(AccountJson.Text(r,"principal",""),u);var restored=adapter.State(t);ValidateState(restored,u);
   token=t;principal=AccountJson.Text(r,"principal","");username=u;state=restored;}
  catch(AccountException e) when(e.Status==401){File.Delete(file);}}finally{Crypto.Clear(b);}}}
 public void Login(string name,string password,string? challenge=null,string? code=null){lock(gate){
  if(adapter==null)throw new InvalidOperationException("Личный кабинет не настроен.");name=(name??"").Trim();if(name.Length<1||name.Length>254||(password!=null&&password.Length>1024))throw new ArgumentException("Проверьте адрес почты и пароль.");
  var session=challenge==null?adapter.Login(name,password!):adapter.CompleteLogin(name,challenge,code);
  token=session.Token;principal=session.Principal;username=session.Username;state=session.State;Store();}}
 public void Refresh(){lock(gate){if(token==null)return;
  // A 401 means the token is dead: the session is cleared, then the error is rethrown for the
  // caller.
  try{var value=adapter!.State(token);ValidateState(value,username!);state=value;}catch(AccountException e) when(e.Status==401){Clear();throw;}}}
 void Clear(){token=principal=username=null;state=new();Profile.RejectLink(file);if(File.Exists(file))File.Delete(file);}
 /// <summary>
 /// Local state is cleared before the server call, so an unreachable server cannot keep the user
 /// signed in. A 401 on logout is ignored.
 /// </summary>
 public void Logout(){lock(gate){var old=token;Clear();if(old==null)return;try{post!("logout",new{},old);}catch(AccountException e) when(e.Status==401){}}}
 public void Contact(string id,string name,bool favorite,bool delete,long revision){lock(gate){
  if(token==null)throw new AccountException(401,"Войдите в личный кабинет.");
  if(!IdentityMessage.ValidId(id)||name==null||name.Length>80||(!delete&&string.IsNullOrWhiteSpace(name)))throw new ArgumentException("Проверьте ID и название устройства.");
  Dictionary<string,object?> value;
  // Deleting needs a known revision of at least 1. In a sync row, revision 0 gives known=false, so
  // the server treats it as a new contact.
  if(delete){if(revision<1)throw new ArgumentException("Обновите список контактов.");value=post!("contact",new{id,delete=true,revision},token);}
  else{var row=new Dictionary<string,object?>{["id"]=id,["name"]=name,["favorite"]=favorite,["revision"]=revision,["known"]=revision>0,["edited"]=true,["last_used"]=0L,["platform"]=""};value=post!("sync",new{contacts=new[]{row}},token);}
  state=adapter!.NormalizeState(value);}}
 public void Attach(DeviceIdentity identity){lock(gate){if(token==null)throw new AccountException(401,"Войдите в личный кабинет.");
  // The nonce must be 64 lowercase hex characters. The device signs the nonce with its key after a
  // fixed prefix.
  var nonce=AccountJson.Text(post!("challenge",new{},token),"nonce","");if(!System.Text.RegularExpressions.Regex.IsMatch(nonce,"^[a-f0-9]{64}$"))throw new InvalidDataException("Неверное подтверждение устройства.");
  var value=post!("device",new{id=identity.Id,@public=Convert.ToHexString(identity.Uuid).ToLowerInvariant(),key=Convert.ToHexString(identity.PublicKey).ToLowerInvariant(),nonce,proof=Convert.ToBase64String(identity.SignProof("soldelin-account-v1:"+nonce)),name=Environment.MachineName,platform="linux"},token);
  ValidateState(value,username!);state=adapter!.NormalizeState(value);}}
 public void Attach(Runtime runtime){lock(gate){if(token==null)throw new AccountException(401,"Войдите в личный кабинет.");state=adapter!.Attach(runtime,token);DeviceIssue=null;}}
 public Dictionary<string,object?> Execute(string action,object data){lock(gate){if(token==null||adapter==null)throw new AccountException(401,"Войдите в личный кабинет.");
  // Only replies that carry contacts, devices and numbers replace the cached state; other replies
  // are just returned.
  var value=adapter.Execute(action,data,token);if(value.ContainsKey("contacts")&&value.ContainsKey("devices")&&value.ContainsKey("numbers"))state=value;return value;}}
 public Dictionary<string,object?> Public(string action,object data){if(adapter==null)throw new AccountException(503,"Личный кабинет не настроен.");return adapter.Public(action,data);}
 public string? DeviceIssue{get;private set;}
 /// <summary>
 /// A 403 or 409 is stored in DeviceIssue rather than thrown; other failures reach the caller.
 /// </summary>
 public void TryAttach(Runtime runtime){if(!SignedIn||!runtime.RegistrationHealthy)return;try{Attach(runtime);}catch(AccountException e) when(e.Status==403||e.Status==409){DeviceIssue=e.Message;}}
 public Dictionary<string,object?> ProviderRequest(string action,object data,bool link){lock(gate){if(post==null)throw new AccountException(503,"Личный кабинет недоступен.");
  // Only the five oauth actions are allowed. The token is sent only for link requests, which
  // require a signed-in session.
  if(action!="oauth-start"&&action!="oauth-finish"&&action!="oauth-register"&&action!="oauth-link-send"&&action!="oauth-link-confirm")throw new ArgumentException("Способ входа");if(link&&token==null)throw new AccountException(401,"Войдите в личный кабинет.");
  // Encoding and decoding builds a new dictionary, so consent_version is changed there and not in
  // the caller's object.
  if(action=="oauth-register"){var value=AccountJson.Decode(AccountJson.Encode(data));value["consent_version"]=LegalDocuments.RegistrationConsentVersion(AccountJson.Text(value,"consent_version",""));data=value;}
  return post(action,data,link?token:null);}}
 public void AcceptProviderLogin(Dictionary<string,object?> reply){lock(gate){if(adapter==null)throw new AccountException(503,"Личный кабинет недоступен.");var session=adapter.AcceptProviderLogin(reply);token=session.Token;principal=session.Principal;username=session.Username;state=session.State;DeviceIssue=null;Store();}}
 /// <summary>
 /// Each move asks for a fresh challenge nonce, so a proof cannot be reused. The random request_id
 /// is 32 hex characters.
 /// </summary>
 public Dictionary<string,object?> MoveMail(Runtime runtime){lock(gate){var challenge=Execute("challenge",new{});var data=runtime.LegacyAccountDeviceProof(AccountJson.Text(challenge,"nonce",""));
  // A missing device_id defaults to this device's id and passes; any other id aborts.
  data["send_email"]=true;data["request_id"]=Guid.NewGuid().ToString("N");var value=Execute("device-move-mail",data);if(AccountJson.Text(value,"device_id",runtime.Identity.Id)!=runtime.Identity.Id)throw new InvalidDataException("Перенос другого компьютера");
  DeviceIssue=AccountJson.Text(value,"message","");return value;}}
 /// <summary>
 /// The code must be non-blank and at most 128 characters. A successful finish clears DeviceIssue.
 /// </summary>
 public void FinishMove(Runtime runtime,string code){lock(gate){if(string.IsNullOrWhiteSpace(code)||code.Length>128)throw new ArgumentException("Введите код переноса.");
  var challenge=Execute("challenge",new{});var data=runtime.LegacyAccountDeviceProof(AccountJson.Text(challenge,"nonce",""));data["code"]=code;
  Execute("device-move-finish",data);DeviceIssue=null;}}
}
