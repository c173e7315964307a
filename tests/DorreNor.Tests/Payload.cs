/*
 * Reproduces the client's wire format for DataTables: the table is set to binary remoting format
 * and serialised with BinaryFormatter into a raw Deflate stream, and Decompress reverses this.
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace DorreNor.Tests
{
    /// <summary>The client's side of the compressed DataTable payloads (binary DataTable, deflated).</summary>
    public static class Payload
    {
        public static byte[] Compress(DataTable table)
        {
            // This changes the caller's table, which stays in binary remoting format after the
            // call.
            table.RemotingFormat = SerializationFormat.Binary;
            using (MemoryStream output = new MemoryStream())
            {
                // The deflate stream is disposed before ToArray, so its final block is flushed
                // into output.
                using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
                    new BinaryFormatter().Serialize(deflate, table);
                return output.ToArray();
            }
        }

        public static DataTable Decompress(byte[] bytes)
        {
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress))
                return (DataTable)new BinaryFormatter().Deserialize(inflate);
        }
    }
}
