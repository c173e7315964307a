/*
 * Builds WCF clients for the running service over BasicHttpBinding. One factory is shared, and
 * each Client call opens a new channel from it.
 */
using System;
using System.ServiceModel;

namespace DorreNor.Tests
{
    /// <summary>The running service, as a client reaches it (SOAP over HTTP, started by start.sh).</summary>
    public static class Service
    {
        public const string Url = "http://127.0.0.1:8080/DorreNorService.svc";

        /// <summary>
        /// Sizes of 104857600 bytes (100 × 1024 × 1024) and five-minute timeouts raise the
        /// binding's defaults so large compressed payloads and slow batches fit.
        /// </summary>
        static readonly ChannelFactory<IDorreNorService> factory = new ChannelFactory<IDorreNorService>(
            new BasicHttpBinding
            {
                MaxReceivedMessageSize = 104857600,
                MaxBufferSize = 104857600,
                SendTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(5),
                ReaderQuotas = { MaxArrayLength = 104857600, MaxStringContentLength = 104857600, MaxBytesPerRead = 104857600, MaxDepth = 64 },
            },
            new EndpointAddress(Url));

        public static IDorreNorService Client() { return factory.CreateChannel(); }
    }
}
