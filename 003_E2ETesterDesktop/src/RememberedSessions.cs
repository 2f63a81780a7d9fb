/*
 * Keeps remembered sign-in identities for the current Windows user in one DPAPI-encrypted JSON
 * file, next to a plain JSON map that pins one browser profile key to each server origin. Every
 * read and write runs inside Locked, a named mutex keyed on the storage directory, so processes
 * that share the directory take turns. Each file is written to a uniquely named temp file and then
 * moved over the target, so readers only ever see whole files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using E2ETester.Core;
using E2ETester.Application;

namespace E2ETester.Desktop;

internal sealed record RememberedIdentity(string Origin,string Alias,string BrowserProfileKey,AuthKind Kind,string Secret,string HeaderName,string Prefix,DateTimeOffset? CapturedAt=null,DateTimeOffset? ExpiresAt=null,bool IsSnapshot=false);
internal sealed class RememberedSessions(string directory) {
  static readonly byte[] Entropy=System.Text.Encoding.UTF8.GetBytes("E2ETester.Sessions.v1");
  internal static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"E2ETester");
  internal static string DefaultDirectory=>Path.Combine(Root,"Sessions");
  internal static string BrowserDirectory=>Path.Combine(Root,"Browser");
  string FilePath=>Path.Combine(directory,"identities.protected");
  /// <summary>
  /// Keeps only scheme, host and port, so every address on one server maps to the same key; a
  /// relative or malformed address throws UriFormatException.
  /// </summary>
  internal static string Origin(string address)=>new Uri(address).GetLeftPart(UriPartial.Authority);
  string ProfileMap=>Path.Combine(directory,"browser-profiles.json");
  Dictionary<string,string> ReadProfiles()=>File.Exists(ProfileMap)?JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(ProfileMap))??[]:[];
  internal string SharedBrowserProfile(string address,string preferred) => Locked(() => {
    var origin=Origin(address);
    var profiles=ReadProfiles();
    if(profiles.TryGetValue(origin,out var mapped))return mapped;
    // Candidates in order are this origin's identity profiles newest first, then preferred, then
    // "cloud-user"; Distinct keeps first occurrences, so the list is never empty.
    var candidates=ReadCore()
      .Where(s=>s.Origin==origin)
      .OrderByDescending(s=>s.CapturedAt)
      .Select(s=>s.BrowserProfileKey)
      .Append(preferred)
      .Append("cloud-user")
      .Distinct()
      .ToList();
    // Prefers a key whose WebView profile folder already exists on disk, else the first candidate;
    // the choice is saved so later calls return it without checking disk again.
    var selected=candidates.FirstOrDefault(key=>
      Directory.Exists(Path.Combine(BrowserDirectory,"EBWebView",SwaggerLoginWindow.ProfileName(origin,key))))??candidates[0];
    profiles[origin]=selected;
    WriteProfiles(profiles);
    return selected;
  });
  /// <summary>
  /// Pins the profile a Swagger sign-in used for its origin, so later identities of that server
  /// share its browser session. The alias is not part of the map: one profile serves an origin.
  /// </summary>
  internal void RememberSharedBrowser(string origin,string alias,string profileKey) => Locked(() => {
    var profiles=ReadProfiles();
    profiles[origin]=profileKey;
    WriteProfiles(profiles);
    return true;
  });
  void WriteProfiles(Dictionary<string,string> profiles) {
    Directory.CreateDirectory(directory);
    var temp=ProfileMap+"."+Guid.NewGuid().ToString("N")+".tmp";
    try { File.WriteAllText(temp,JsonSerializer.Serialize(profiles)); File.Move(temp,ProfileMap,true); }
    finally { if(File.Exists(temp)) File.Delete(temp); }
  }
  /// <summary>
  /// Goes through Update with a change that only captures the list, so every read also rewrites the
  /// file and drops expired entries.
  /// </summary>
  internal List<RememberedIdentity> Read() { List<RememberedIdentity> result=[]; Update(entries=>result=entries); return result; }
  internal void Update(Action<List<RememberedIdentity>> change)=>Locked(()=>{
    var entries=ReadCore();
    change(entries);
    // A missing capture time becomes now, and a missing expiry is derived from the secret, its
    // kind and that capture time; both are saved so they stay fixed on later passes.
    for(int i=0;i<entries.Count;i++){ var item=entries[i]; var captured=item.CapturedAt??DateTimeOffset.UtcNow; entries[i]=item with { CapturedAt=captured,ExpiresAt=item.ExpiresAt??TokenLifetime.ExpiresAt(item.Secret,item.Kind,captured) }; }
    // Removes only entries with a non-empty secret and a known expiry at or before now; entries
    // with no expiry are kept.
    entries.RemoveAll(e=>e.Secret.Length>0&&e.ExpiresAt is not null&&e.ExpiresAt<=DateTimeOffset.UtcNow);
    Directory.CreateDirectory(directory);
    var json=JsonSerializer.SerializeToUtf8Bytes(entries);
    var temp=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
    try {
      // CurrentUser scope with the fixed entropy means only the same Windows user can decrypt, and
      // ReadCore must pass identical values.
      File.WriteAllBytes(temp,ProtectedData.Protect(json,Entropy,DataProtectionScope.CurrentUser));
      File.Move(temp,FilePath,true);
    } finally { CryptographicOperations.ZeroMemory(json); if(File.Exists(temp)) File.Delete(temp); }
    return true;
  });
  List<RememberedIdentity> ReadCore() {
    if(!File.Exists(FilePath)) return [];
    byte[] protectedJson=File.ReadAllBytes(FilePath),json=ProtectedData.Unprotect(protectedJson,Entropy,DataProtectionScope.CurrentUser);
    try { return JsonSerializer.Deserialize<List<RememberedIdentity>>(json)??[]; }
    finally { CryptographicOperations.ZeroMemory(json); }
  }
  T Locked<T>(Func<T> action){
    // The full path is upper-cased and hashed, so relative paths or differing case for one
    // directory share a gate of fixed length; the Local prefix limits it to the current login
    // session.
    var gate="Local\\E2ETester-Sessions-"+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(directory).ToUpperInvariant())));
    using var mutex=new Mutex(false,gate);
    bool acquired;
    // After AbandonedMutexException this thread owns the mutex, so the work goes ahead; waiting 5
    // seconds without it throws IOException instead.
    try{ acquired=mutex.WaitOne(TimeSpan.FromSeconds(5)); }catch(AbandonedMutexException){ acquired=true; }
    if(!acquired) throw new IOException("Session storage is busy. Try again.");
    try{ return action(); } finally { mutex.ReleaseMutex(); }
  }
}
