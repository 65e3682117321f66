/*
 * Stores account and authenticator settings as JSON through SealedFile and wipes the plaintext
 * buffers afterwards. AuthenticatorProfileLock serializes access with an in-process monitor plus
 * an exclusive lock file. Each read-modify-write of the authenticator state must run inside Run,
 * so threads and processes never interleave.
 */
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Security.Cryptography;
using Avalonia.Media.Imaging;
using SoldeLin.Compatibility;
using SoldeLin.Linux;
namespace SoldeLin.Client;

/// <summary>Минимальная защищённая JSON-граница для настроек входа и содержимого.</summary>
public static class AccountStorage {
 /// <summary>
 /// Produces the lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
 /// </summary>
 public static string Hash(string text){return Convert.ToHexString(SoldeLin.Compatibility.Crypto.Sha256(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();}
 /// <summary>
 /// A null from SealedFile.Read means no stored data and yields default(T), which is null for
 /// reference types. The decrypted bytes are cleared whether or not deserialization throws.
 /// </summary>
 public static T Read<T>(string path){byte[] data=SealedFile.Read(path);if(data==null)return default(T);try{return JsonSerializer.Deserialize<T>(data,new JsonSerializerOptions(){IncludeFields=true,MaxDepth=24});}finally{SoldeLin.Compatibility.Crypto.Clear(data);}}
 /// <summary>
 /// The parent directory is created with owner-only read, write and execute permissions before the
 /// sealed write.
 /// </summary>
 public static void Write(string path,object value){Directory.CreateDirectory(Path.GetDirectoryName(path),UnixFileMode.UserExecute|UnixFileMode.UserWrite|UnixFileMode.UserRead);byte[] data=AccountJson.Encode(value);try{SealedFile.Write(path,data);}finally{SoldeLin.Compatibility.Crypto.Clear(data);}}
}

/// <summary>Exclusive lock file for authenticator settings.</summary>
internal sealed class AuthenticatorProfileLock {
 readonly string path;
 readonly object gate=new object();
 internal AuthenticatorProfileLock(string profile){path=Path.Combine(Path.GetFullPath(profile),"remote-authenticator.lock");}
 /// <summary>
 /// One 5-second budget covers both the monitor wait and the retry loop. The open is retried every
 /// 20 ms while another holder keeps the file open with FileShare.None.
 /// </summary>
 internal T Run<T>(Func<T> action){
  Stopwatch timer=Stopwatch.StartNew();
  if(!Monitor.TryEnter(gate,5000))throw Busy();
  try{
   FileStream file;
   while(true){
    // The link and directory checks repeat on every attempt, so a change made while waiting is
    // still caught before the open.
    Profile.RejectLink(path);
    if(!Directory.Exists(Path.GetDirectoryName(path)))throw new IOException("Папка профиля РуЭкран недоступна.");
    try{file=new FileStream(path,new FileStreamOptions(){Mode=FileMode.OpenOrCreate,Access=FileAccess.ReadWrite,Share=FileShare.None,UnixCreateMode=UnixFileMode.UserWrite|UnixFileMode.UserRead});break;}
    catch(IOException){if(timer.ElapsedMilliseconds>=5000)throw Busy();Thread.Sleep(20);}
   }
   using(file){
    // An existing lock file with any permission other than owner read and write makes the call
    // fail before the action runs.
    if(File.GetUnixFileMode(path)!=(UnixFileMode.UserWrite|UnixFileMode.UserRead))throw new IOException("Небезопасные права файла блокировки аутентификатора.");
    // The action runs while the handle is held, so the lock is released only after it returns or
    // throws.
    return action();
   }
  }
  finally{Monitor.Exit(gate);}
 }
 static IOException Busy(){return new IOException("Настройки аутентификатора заняты. Повторите попытку.");}
}
