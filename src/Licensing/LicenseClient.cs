/*
 * Loads the licensing server and public key string from a JSON resource embedded in the assembly.
 * It also defines the cached session record: last-seen time, email, message, session token and
 * signed lease.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;using System.Net.Http;using System.Reflection;using System.Security.Cryptography;using System.Text;using System.Text.Json;

namespace ObtaVio.Licensing{
public sealed class LicenseConfiguration{public string Server{get;set;}="";public string PublicKey{get;set;}="";

public static LicenseConfiguration Load(){
// A missing resource throws instead of falling back to default empty values, so a build without
// the resource fails here.
using(var resource=typeof(LicenseConfiguration).Assembly.GetManifestResourceStream("ObtaVio.LicenseConfiguration.json")){if(resource==null)throw new InvalidOperationException("This build has no commercial licensing configuration.");
return JsonSerializer.Deserialize<LicenseConfiguration>(resource,LicenseSignature.Json);
}
}
}

public sealed class LicenseCache{public System.DateTimeOffset LastSeenUtc{get;set;}public string Email{get;set;}="";public string Message{get;set;}="";public string SessionToken{get;set;}="";public SignedLease Lease{get;set;}=new SignedLease();}
}
