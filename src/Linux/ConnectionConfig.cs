/*
 * Reads the client settings JSON into an immutable set of routes and keys. Exactly one cluster in
 * "clusters" may lack "discover_only"; it supplies the registration and directory routes and the
 * root key. Every other cluster becomes a fallback ViewerEndpoint, and any cluster with a
 * "presence" path also yields a presence endpoint. Optional "content" and "account" sections add
 * their own endpoints and keys. Parse calls DirectServices.Configure before building any route,
 * because ClusterRoute and Route both consult DirectServices.Enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SoldeLin.Compatibility;
namespace SoldeLin.Linux;
public sealed class ConnectionConfig{
 /// <summary>
 /// PasswordAuthority looks up the root key stored for a cluster's position in the clusters array
 /// and returns its SHA-256 as lowercase hex. Both the registration cluster and every fallback
 /// cluster are stored, and any other index throws InvalidDataException.
 /// </summary>
 public readonly RouteTable Routes;public readonly List<ViewerEndpoint>Fallback=new();readonly Dictionary<int,byte[]>authorities=new();internal readonly List<PresenceEndpoint>PresenceEndpoints=new();public readonly byte[]Root;public TlsRoute Account{get;private set;}public byte[]AccountPlanKey{get;private set;}public bool ServerIssuedIds{get;private set;}public bool PublicCrlMirror{get;private set;}public bool SessionReporting{get;private set;}internal string PasswordAuthority(int source){byte[]value;if(!authorities.TryGetValue(source,out value))throw new InvalidDataException("Неизвестный сервер устройства.");return Convert.ToHexString(Crypto.Sha256(value)).ToLowerInvariant();}
 /// <summary>
 /// These stay null when the settings have no "content" section.
 /// </summary>
 public Uri ContentEndpoint{get;private set;}public byte[]ContentKey{get;private set;}public string ContentPin{get;private set;}
 /// <summary>
 /// SourceIndex is the position of the registration cluster in "clusters". The constructor is
 /// private, so only Parse builds instances.
 /// </summary>
 public int SourceIndex{get;private set;}ConnectionConfig(RouteTable routes,byte[]root){Routes=routes;Root=root;}
 /// <summary>
 /// Returns the fallback when the key is missing or holds a non-string, so a numeric "host" reads
 /// as null.
 /// </summary>
 static string Text(JsonElement e,string key,string fallback=null){JsonElement value;return e.TryGetProperty(key,out value)&&value.ValueKind==JsonValueKind.String?value.GetString():fallback;}
 /// <summary>
 /// A missing key means false, but a present non-boolean value makes GetBoolean throw
 /// InvalidOperationException.
 /// </summary>
 static bool Flag(JsonElement e,string key){JsonElement v;return e.TryGetProperty(key,out v)&&v.GetBoolean();}
 /// <summary>
 /// The file length is checked before reading so an oversized file is never loaded; exactly 65536
 /// bytes still passes, and Parse repeats the bound.
 /// </summary>
 public static ConnectionConfig Load(){string p=Path.Combine(AppContext.BaseDirectory,"client.json");if(new FileInfo(p).Length>65536)throw new InvalidDataException("Client settings size");return Parse(File.ReadAllBytes(p));}
 /// <summary>
 /// Input must be 2 to 65536 bytes, nest at most 20 deep, and hold one or two clusters. With
 /// [A{discover_only:true}, B{}], B is chosen, so sourceIndex is 1 and registrations is 1. Two
 /// clusters without the flag throw. Root keys must decode to 32 bytes. The relay count is checked
 /// before each Add, so 32 relays pass and the 33rd throws; a duplicate relay name makes
 /// Dictionary.Add throw ArgumentException.
 /// </summary>
 internal static ConnectionConfig Parse(byte[]data){if(data==null||data.Length<2||data.Length>65536)throw new InvalidDataException("Client settings size");using JsonDocument j=JsonDocument.Parse(data,new JsonDocumentOptions{MaxDepth=20});JsonElement root=j.RootElement,clusters=root.GetProperty("clusters");if(clusters.GetArrayLength()<1||clusters.GetArrayLength()>2)throw new InvalidDataException("Cluster count");JsonElement authority=default;int sourceIndex=0,n=0,registrations=0;foreach(var c in clusters.EnumerateArray()){if(!Flag(c,"discover_only")){authority=c;sourceIndex=n;registrations++;}n++;}if(registrations!=1)throw new InvalidDataException("One registration authority required");JsonElement c0=authority;bool lab=c0.GetProperty("laboratory").GetBoolean(),indep=Flag(c0,"independent");bool mirror=Flag(root,"public_crl_mirror");SoldeLin.Compatibility.DirectServices.Configure(Flag(root,"direct_services"));byte[]authorityKey=Convert.FromBase64String(Text(c0,"root")); if(authorityKey.Length!=32)throw new InvalidDataException("Authority key length");Dictionary<string,TlsRoute>relays=new();foreach(var r in c0.GetProperty("relays").EnumerateObject()){if(relays.Count>=32)throw new InvalidDataException("Relay count");relays.Add(r.Name,Route(r.Value,lab,indep,mirror));}TraversalRoute direct=null;if(c0.TryGetProperty("direct",out var dr))direct=new TraversalRoute(Text(dr,"host"),dr.GetProperty("port").GetInt32(),lab);ConnectionConfig result=new ConnectionConfig(new RouteTable(ClusterRoute(c0,"registration",lab,indep,mirror),ClusterRoute(c0,"directory",lab,indep,mirror),relays,direct),authorityKey){ServerIssuedIds=Flag(root,"server_issued_ids"),PublicCrlMirror=mirror,SessionReporting=Flag(root,"session_reporting"),SourceIndex=sourceIndex};result.authorities[sourceIndex]=(byte[])authorityKey.Clone();
 // The content key must be 64 characters and decodes to 32 bytes; non-hex text makes FromHexString
 // throw FormatException.
 if(root.TryGetProperty("content",out var content)){string key=Text(content,"key");if(key==null||key.Length!=64)throw new InvalidDataException("Content public key");result.ContentKey=Convert.FromHexString(key);result.ContentEndpoint=new Uri(Text(content,"url"));result.ContentPin=Text(content,"pin");ContentFeed.ValidateEndpoint(result.ContentEndpoint,result.ContentPin,lab);}
      // This loop scans every cluster, including the registration one. ClusterRoute reads the
      // "presence" string as the path, and proof is always false here whatever "independent" says.
      foreach(var p in clusters.EnumerateArray()){if(p.TryGetProperty("presence",out var path)){if(path.ValueKind!=JsonValueKind.String||path.GetString().Length==0)throw new InvalidDataException("Presence path");byte[]presenceRoot=Convert.FromBase64String(Text(p,"root"));if(presenceRoot.Length!=32)throw new InvalidDataException("Presence authority key");result.PresenceEndpoints.Add(new PresenceEndpoint{Root=presenceRoot,Route=ClusterRoute(p,"presence",p.GetProperty("laboratory").GetBoolean(),false,mirror)});}}
 // Each non-registration cluster is built the same way as the registration one and keeps its array
 // index, so its ViewerEndpoint and its authorities entry share one number.
 n=0;foreach(var c in clusters.EnumerateArray()){int i=n++;if(i==sourceIndex)continue;bool l2=c.GetProperty("laboratory").GetBoolean(),indep2=Flag(c,"independent");byte[]r2=Convert.FromBase64String(Text(c,"root"));if(r2.Length!=32)throw new InvalidDataException("Discovery authority key length");Dictionary<string,TlsRoute>relays2=new();foreach(var r in c.GetProperty("relays").EnumerateObject()){if(relays2.Count>=32)throw new InvalidDataException("Relay count");relays2.Add(r.Name,Route(r.Value,l2,indep2,mirror));}TraversalRoute d2=null;if(c.TryGetProperty("direct",out var dr2))d2=new TraversalRoute(Text(dr2,"host"),dr2.GetProperty("port").GetInt32(),l2);RouteTable all=new RouteTable(ClusterRoute(c,"registration",l2,indep2,mirror),ClusterRoute(c,"directory",l2,indep2,mirror),relays2,d2);result.Fallback.Add(new ViewerEndpoint(all,r2,i));result.authorities[i]=(byte[])r2.Clone();}
 // Only protocol "legacy-v1" is accepted, and its path is fixed to "/account/v1/". The optional
 // plan key must be 64 hex characters.
 if(root.TryGetProperty("account",out var account)){if(Text(account,"protocol")!="legacy-v1")throw new InvalidDataException("Unsupported account protocol");result.Account=new TlsRoute(Text(account,"host"),account.GetProperty("port").GetInt32(),"/account/v1/",Text(account,"pin"),account.GetProperty("laboratory").GetBoolean(),true,null,null,mirror);string plan=Text(account,"plan_key");if(plan!=null){if(plan.Length!=64)throw new InvalidDataException("Account plan key");result.AccountPlanKey=Convert.FromHexString(plan);}}return result;}
 /// <summary>
 /// The name selects which property holds the path ("registration", "directory" or "presence").
 /// With direct services enabled, every cluster route goes to Prefer, unlike Route, which only does
 /// so for one host. Otherwise a matching direct_tls entry comes first. Its fallback is the
 /// primary, unless backup_connect_host is set; then it falls back to a second direct route through
 /// that host, which in turn falls back to the primary.
 /// </summary>
 static TlsRoute ClusterRoute(JsonElement c,string name,bool lab,bool proof,bool reserve){var primary=new TlsRoute(Text(c,"host"),c.GetProperty("port").GetInt32(),Text(c,name),Text(c,"pin"),lab,proof,null,null,reserve);if(SoldeLin.Compatibility.DirectServices.Enabled)return SoldeLin.Compatibility.DirectServices.Prefer(primary);if(!c.TryGetProperty("direct_tls",out var direct)||!direct.TryGetProperty(name,out var directOp))return primary;TlsRoute fallback=primary;string backupConnect=Text(direct,"backup_connect_host");if(backupConnect!=null)fallback=new TlsRoute(Text(direct,"host"),direct.GetProperty("port").GetInt32(),directOp.GetString(),Text(direct,"pin"),lab,proof,primary,backupConnect,reserve);return new TlsRoute(Text(direct,"host"),direct.GetProperty("port").GetInt32(),directOp.GetString(),Text(direct,"pin"),lab,proof,fallback,null,reserve);}
   /// <summary>
   /// Direct services override a relay only when its host is "soldelin.example". A direct_tls relay
   /// falls back to the configured one.
   /// </summary>
   static TlsRoute Route(JsonElement e,bool lab,bool proof,bool reserve){var primary=new TlsRoute(Text(e,"host"),e.GetProperty("port").GetInt32(),Text(e,"path"),Text(e,"pin"),lab,proof,null,Text(e,"connect_host"),reserve);if(SoldeLin.Compatibility.DirectServices.Enabled&&primary.Host=="soldelin.example")return SoldeLin.Compatibility.DirectServices.Prefer(primary);if(!e.TryGetProperty("direct_tls",out var d))return primary;return new TlsRoute(Text(d,"host"),d.GetProperty("port").GetInt32(),Text(d,"path"),Text(d,"pin"),lab,proof,primary,Text(d,"connect_host"),reserve);}}
