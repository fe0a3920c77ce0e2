// Stand-in for the agent's framework library (Torritix.Client.Framework), which is not part of this
// repository: only the types and members that the plug-in uses.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Torritix.Client.Framework.Interfaces
{
    public interface ILog
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Error(string message);
    }

    public interface IAgent
    {
        object FindPluginByType(Type type);
    }

    public interface IDcfStore
    {
        string GetServiceTag(IAgent agent, ILog log);
        bool StoreCertificate(IAgent agent, ILog log, string name, Tuple<byte[], byte[]> certificateAndPrivateKey);
    }
}

namespace Torritix.Client.Framework.Security.Interfaces
{
    public enum SigningAlgorithmType
    {
        Sha256WithRsa
    }

    public class CertProperties
    {
        public string FriendlyName { get; set; }
        public string Title { get; set; }
        public string Organization { get; set; }
        public string Description { get; set; }
        public int KeySizeBits { get; set; }
    }

    public interface ICertificateSigningRequest
    {
        string PublicPem { get; }
    }

    public interface ICertificateSigningRequestFactory
    {
        ICertificateSigningRequest CreateCsr(CertProperties certProperties, RSACryptoServiceProvider key, SigningAlgorithmType signingAlgorithm, bool isWindowsCertPair);
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// The operating system's name and version as the runtime reports them.
    /// </summary>
    public sealed class WmiOpSysInfo
    {
        public string Name { get; private set; }
        public string Version { get; private set; }

        public static WmiOpSysInfo Discover()
        {
            return new WmiOpSysInfo { Name = RuntimeInformation.OSDescription, Version = Environment.OSVersion.Version.ToString() };
        }
    }
}

namespace Torritix.Client.Framework.Helper
{
    public static class ValidationUtils
    {
        public static void ThrowIfArgumentNull(object value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        public static void ThrowIfNullOrEmptyString(string value, string parameterName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("Value cannot be null or empty.", parameterName);
            }
        }
    }
}
