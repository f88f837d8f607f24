using System;using System.IO;using System.Net.Http;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Threading;using System.Threading.Tasks;

namespace ObtaVio.Licensing{
public sealed class Lease{public string Email{get;set;}="";public string Plan{get;set;}="";public DateTimeOffset EntitlementExpiresUtc{get;set;}public DateTimeOffset ExpiresUtc{get;set;}}
/// <summary>The lease as the server signed it: the payload is the lease's JSON in base64.</summary>
public sealed class SignedLease{public string Payload{get;set;}="";public string Signature{get;set;}="";}
public sealed class BillingPlanOption{public string Id{get;set;}="";public string Name{get;set;}="";}
public sealed class BillingPlansReply{public BillingPlanOption[] Plans{get;set;}=new BillingPlanOption[0];public bool Available{get;set;}}
public sealed class CheckoutReply{public string Url{get;set;}="";public string Message{get;set;}="";}
sealed class SessionReply{public string SessionToken{get;set;}="";public string Email{get;set;}="";public string Message{get;set;}="";public SignedLease Lease{get;set;}}
sealed class ErrorReply{public string Message{get;set;}="";}

public static class LicenseSignature{
public static readonly JsonSerializerOptions Json=new JsonSerializerOptions{PropertyNameCaseInsensitive=true};
/// <summary>
/// The lease in a SignedLease whose RSA SHA-256 signature verifies against the public key (RSA XML
/// key value); null for a blank key, a bad signature or a payload that is not a lease.
/// </summary>
public static Lease Verify(SignedLease signed,string publicKey){
if(signed==null||string.IsNullOrWhiteSpace(publicKey)||string.IsNullOrEmpty(signed.Payload)||string.IsNullOrEmpty(signed.Signature))return null;
try{var payload=Convert.FromBase64String(signed.Payload);using(var rsa=RSA.Create()){rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))return null;}
return JsonSerializer.Deserialize<Lease>(payload,Json);}
catch(Exception ex)when(ex is FormatException||ex is CryptographicException||ex is JsonException){return null;}
}
}

/// <summary>
/// Talks JSON over HTTP to the licence server and keeps its reply in LicenseCache, in the add-in's
/// local data folder. A lease counts only while its signature verifies and it has not expired.
/// </summary>
public sealed class LicenseClient{
readonly LicenseConfiguration configuration;readonly HttpClient http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
public LicenseClient(LicenseConfiguration configuration){this.configuration=configuration;}
static string CachePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObtaVio","license.json");
LicenseCache Cache{get{if(!File.Exists(CachePath))return new LicenseCache();try{return JsonSerializer.Deserialize<LicenseCache>(File.ReadAllText(CachePath),LicenseSignature.Json)??new LicenseCache();}catch(JsonException){return new LicenseCache();}}}
void Save(LicenseCache cache){Directory.CreateDirectory(Path.GetDirectoryName(CachePath));cache.LastSeenUtc=DateTimeOffset.UtcNow;File.WriteAllText(CachePath,JsonSerializer.Serialize(cache,LicenseSignature.Json));}
public Lease Current{get{var lease=LicenseSignature.Verify(Cache.Lease,configuration.PublicKey);return lease!=null&&lease.ExpiresUtc>DateTimeOffset.UtcNow?lease:null;}}
public bool HasIdentity=>!string.IsNullOrEmpty(Cache.SessionToken);
public string AccountEmail=>Cache.Email;
public string AccessMessage=>Cache.Message;
async Task<T> Post<T>(string path,object body){
using(var request=new HttpRequestMessage(HttpMethod.Post,configuration.Server.TrimEnd('/')+path){Content=new StringContent(JsonSerializer.Serialize(body,LicenseSignature.Json),Encoding.UTF8,"application/json")}){
var token=Cache.SessionToken;if(!string.IsNullOrEmpty(token))request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
using(var response=await http.SendAsync(request).ConfigureAwait(false)){var text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
// A refusal carries the server's message, which the licence window shows as it is.
if(!response.IsSuccessStatusCode){string message=null;try{message=JsonSerializer.Deserialize<ErrorReply>(text,LicenseSignature.Json)?.Message;}catch(JsonException){}throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)?"The licence server refused the request ("+(int)response.StatusCode+").":message);}
return JsonSerializer.Deserialize<T>(text,LicenseSignature.Json);}}}
void Keep(SessionReply reply,string email){var cache=Cache;cache.SessionToken=string.IsNullOrEmpty(reply.SessionToken)?cache.SessionToken:reply.SessionToken;cache.Email=string.IsNullOrEmpty(reply.Email)?email??cache.Email:reply.Email;cache.Message=reply.Message??"";cache.Lease=reply.Lease??new SignedLease();Save(cache);}
public Task SendCode(string email)=>Post<ErrorReply>("/auth/code",new{email});
public async Task SignIn(string email,string code){Keep(await Post<SessionReply>("/auth/sign-in",new{email,code}).ConfigureAwait(false),email);}
public async Task Refresh(){if(!HasIdentity)return;Keep(await Post<SessionReply>("/lease/refresh",new{}).ConfigureAwait(false),null);}
public async Task SignOut(){try{if(HasIdentity)await Post<ErrorReply>("/auth/sign-out",new{}).ConfigureAwait(false);}finally{Save(new LicenseCache());}}
public async Task<bool> WaitForPaidAccess(TimeSpan timeout,TimeSpan interval,CancellationToken cancellation){var until=DateTimeOffset.UtcNow+timeout;while(true){await Refresh().ConfigureAwait(false);if(Current?.Plan=="Paid")return true;if(DateTimeOffset.UtcNow+interval>until)return false;await Task.Delay(interval,cancellation).ConfigureAwait(false);}}
public Task<CheckoutReply> Checkout(string planId)=>Post<CheckoutReply>("/billing/checkout",new{planId});
public Task<BillingPlansReply> BillingPlans()=>Post<BillingPlansReply>("/billing/plans",new{});
}
}
