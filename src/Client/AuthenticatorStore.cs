/*
 * Keeps a TOTP secret, the last accepted time step, a failure counter with lockout, and hashed
 * single-use recovery codes in a sealed file under the profile. Every public operation takes the
 * profile lock and rereads the file, so no state is cached between calls. Check rewrites the file
 * on every attempt, successful or not.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using SoldeLin.Compatibility;
using SoldeLin.Linux;
using BigInteger=System.Numerics.BigInteger;

namespace SoldeLin.Client;

/// <summary>Защищённые клиентские настройки TOTP.</summary>

public sealed class AuthenticatorStore {
 readonly string file;readonly AuthenticatorProfileLock profileLock;readonly Func<long> clock;
 public AuthenticatorStore(string profile):this(profile,()=>DateTimeOffset.UtcNow.ToUnixTimeSeconds()){}
 /// <summary>
 /// The clock returns Unix seconds; this constructor lets it be supplied.
 /// </summary>
 internal AuthenticatorStore(string profile,Func<long> clock){file=Path.Combine(profile,"remote-authenticator.dpapi");this.clock=clock;profileLock=new AuthenticatorProfileLock(profile);}
 T Locked<T>(Func<T> action){return profileLock.Run(action);}
 /// <summary>
 /// A missing file yields null, meaning disabled. A stored state with a wrong version, a secret not
 /// of length 32, a negative step, failures outside 0–5 or more than 10 recovery hashes throws
 /// instead.
 /// </summary>
 State Read(){var value=AccountStorage.Read<State>(file);if(value!=null&&(value.Version!=1||value.Secret==null||value.Secret.Length!=32||value.Last<0||value.Failures<0||value.Failures>5||value.Recovery==null||value.Recovery.Length>10))throw new InvalidDataException("Authenticator state");return value;}

 internal string ExportForService(){return Locked(()=>{var value=Read();return value==null?"":JsonSerializer.Serialize(value,new JsonSerializerOptions(){IncludeFields=true});});}
 /// <summary>
 /// Empty or null JSON deletes the stored state, turning the authenticator off. Otherwise the same
 /// checks as Read apply before the file is overwritten.
 /// </summary>
 internal void ImportForService(string json){Locked(()=>{if(string.IsNullOrEmpty(json)){if(File.Exists(file))File.Delete(file);return true;}if(json.Length>8192)throw new InvalidDataException("Authenticator transfer size");var value=JsonSerializer.Deserialize<State>(json,new JsonSerializerOptions(){IncludeFields=true,MaxDepth=16});if(value==null||value.Version!=1||value.Secret==null||value.Secret.Length!=32||value.Last<0||value.Failures<0||value.Failures>5||value.Recovery==null||value.Recovery.Length>10)throw new InvalidDataException("Authenticator transfer format");AccountStorage.Write(file,value);return true;});}
 public bool Enabled{get{return Locked(()=>Read()!=null);}}
 static string Hash(string value){return AccountStorage.Hash("soldelin-recovery-v1:"+value);}
 /// <summary>
 /// The code is matched with -1 as the last step, so any step is acceptable. Each of the ten
 /// recovery codes is 16 random bytes written as 32 lowercase hex characters; only their hashes are
 /// stored, and the plain codes are returned once.
 /// </summary>
 public string[] Enable(string secret,string code){return Locked(()=>{if(Read()!=null)throw new InvalidOperationException("Authenticator already enabled");long last=Authenticator.Match(secret,code,clock(),-1);if(last<0)throw new ArgumentException("Неверный код. Проверьте время на телефоне.");string[] clear=new string[10],hash=new string[10];for(int i=0;i<clear.Length;i++){byte[] raw=SoldeLin.Compatibility.Crypto.Random(16);try{clear[i]=BitConverter.ToString(raw).Replace("-","").ToLowerInvariant();hash[i]=Hash(clear[i]);}finally{SoldeLin.Compatibility.Crypto.Clear(raw);}}AccountStorage.Write(file,new State{Secret=secret,Last=last,Recovery=hash});return clear;});}
 bool Check(State value,string code){
  // During a lockout every code is refused without counting a failure or rewriting the file.
  long moment=clock();if(moment<value.BlockedUntil)return false;
  long match=Authenticator.Match(value.Secret,code,moment,value.Last);bool ok=match>=0;
  // A 32-character code that fails as TOTP is tried as a recovery code. A matching hash is
  // removed, so each recovery code works only once.
  if(!ok&&code!=null&&code.Length==32){string hash=Hash(code);var codes=new List<string>(value.Recovery);int index=codes.IndexOf(hash);if(index>=0){codes.RemoveAt(index);value.Recovery=codes.ToArray();ok=true;}}
  if(ok){if(match>=0)value.Last=match;value.Failures=0;value.BlockedUntil=0;}
  else{value.Failures++;if(value.Failures>=5){value.Failures=0;value.BlockedUntil=moment+60;}}
  AccountStorage.Write(file,value);return ok;
 }
 public bool Verify(string code){return Locked(()=>{var value=Read();return value!=null&&Check(value,code);});}
 /// <summary>
 /// With no stored state this succeeds at once; otherwise the file is deleted only after a valid
 /// TOTP or recovery code.
 /// </summary>
 public bool Disable(string code){return Locked(()=>{var value=Read();if(value==null)return true;if(!Check(value,code))return false;File.Delete(file);return true;});}
 public sealed class State {public int Version=1;public string Secret;public long Last=-1;public long BlockedUntil;public int Failures;public string[] Recovery;}
}
