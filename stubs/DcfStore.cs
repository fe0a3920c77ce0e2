// Stand-in for the agent's store: the service tag comes from a setting (it stands in for the device),
// and certificates are kept as PKCS#12 files, one a name, in a folder.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Torritix.Client.Framework.Interfaces;

namespace Stubs
{
    public sealed class DcfStore : IDcfStore
    {
        private readonly string _folder;
        private readonly string _serviceTag;

        public DcfStore(string folder, string serviceTag)
        {
            _folder = folder;
            _serviceTag = serviceTag;
            Directory.CreateDirectory(folder);
        }

        public string GetServiceTag(IAgent agent, ILog log) => _serviceTag;

        /// <summary>
        /// Joins the PEM certificate (Item1) and the CSP private-key blob (Item2) into one
        /// certificate with its private key and writes it under its name; false when they don't
        /// match or can't be read.
        /// </summary>
        public bool StoreCertificate(IAgent agent, ILog log, string name, Tuple<byte[], byte[]> certificateAndPrivateKey)
        {
            try
            {
                using (var key = new RSACryptoServiceProvider())
                using (var certificate = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(certificateAndPrivateKey.Item1)))
                {
                    key.ImportCspBlob(certificateAndPrivateKey.Item2);
                    using (var withKey = certificate.CopyWithPrivateKey(key))
                    {
                        File.WriteAllBytes(PathOf(name), withKey.Export(X509ContentType.Pkcs12));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error($"{nameof(StoreCertificate)} - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The certificate kept under the name, with its private key, or null.
        /// </summary>
        public X509Certificate2 GetCertificate(string name)
        {
            string path = PathOf(name);
            return File.Exists(path) ? X509CertificateLoader.LoadPkcs12FromFile(path, null) : null;
        }

        private string PathOf(string name) => Path.Combine(_folder, name + ".pfx");
    }
}
