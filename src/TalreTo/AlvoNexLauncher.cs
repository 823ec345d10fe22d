/*
 * Downloads a registration legal-documents manifest over HTTPS and checks it strictly before
 * returning its version string. LoadAsync fetches the JSON and passes it to Validate, which throws
 * InvalidOperationException on any mismatch, so callers receive either a verified version or an
 * exception.
 */
using System; using System.Collections.Generic; using System.Collections.Specialized; using System.ComponentModel; using System.Diagnostics; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace TalreTo
{
    public sealed class ManifestFile
    {
        public string Path{get;set;} public long Size{get;set;} public string Sha256{get;set;} public string Url{get;set;} public bool PreserveExisting{get;set;} public int ChunkSize{get;set;} public string[] ChunkHashes{get;set;} public string DeltaIndexPath{get;set;} public string DeltaIndexSha256{get;set;} public long DeltaIndexSize{get;set;}
    }
    internal static class RegistrationDocuments
    {
        private sealed class LegalManifest { public bool ready{get;set;} public string version{get;set;} public LegalDocument[] documents{get;set;} }
        private sealed class LegalDocument { public string id{get;set;} public string version{get;set;} public string sha256{get;set;} public string archiveUrl{get;set;} }
        private sealed class LegalWebClient:System.Net.WebClient{
            /// <summary>
            /// Both the request timeout and the read/write timeout are 12000 ms. Redirects are not
            /// followed, so only the response from the fixed address reaches Validate.
            /// </summary>
            protected override System.Net.WebRequest GetWebRequest(Uri address){var request=base.GetWebRequest(address);request.Timeout=12000;var http=request as System.Net.HttpWebRequest;if(http!=null){http.ReadWriteTimeout=12000;http.AllowAutoRedirect=false;}return request;}
        }
        public static string Validate(string json)
        {
            // The JSON size is capped at 65536 characters. The version must be four digits, two
            // digits, two digits separated by hyphens, then a dot and a number.
            var serializer=new JavaScriptSerializer{MaxJsonLength=65536};var manifest=serializer.Deserialize<LegalManifest>(json);if(manifest==null||manifest.ready!=true||!Regex.IsMatch(manifest.version??"","^\\d{4}-\\d{2}-\\d{2}\\.\\d+$")||manifest.documents==null)throw new InvalidOperationException("Документы регистрации временно недоступны.");
            // Exactly four entries are allowed, one for each id in the set.
            var ids=new HashSet<string>(new[]{"agreement","rules","offer","privacy"});if(manifest.documents.Length!=ids.Count)throw new InvalidOperationException("Неполный список документов.");
            // Remove returns false for an unknown or repeated id, so duplicates are rejected. For
            // version V, the "privacy" entry must have archiveUrl "/legal/revisions/V/privacy.md"
            // exactly.
            foreach(var document in manifest.documents){if(document==null||!ids.Remove(document.id??"")||document.version!=manifest.version||!Regex.IsMatch(document.sha256??"","^[a-f0-9]{64}$")||document.archiveUrl!="/legal/revisions/"+manifest.version+"/"+document.id+".md")throw new InvalidOperationException("Не удалось проверить документы регистрации.");}
            if(ids.Count!=0)throw new InvalidOperationException("Неполный список документов.");return manifest.version;
        }
        public static async Task<string> LoadAsync()
        {
            // Setting SecurityProtocol changes it for the whole process. Caching is disabled so
            // that each call fetches the current manifest.
            System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;using(var client=new LegalWebClient()){client.Encoding=Encoding.UTF8;client.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);client.Headers[System.Net.HttpRequestHeader.UserAgent]="AlvoNexLauncher/registration";var json=await client.DownloadStringTaskAsync("https://game-portal.example/legal/manifest.json").ConfigureAwait(false);return Validate(json);}
        }
    }
}
