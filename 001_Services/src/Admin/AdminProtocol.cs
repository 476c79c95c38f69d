/*
 * Defines the request and response shapes for the administrative pipe and frames them on a stream:
 * each message is a 4-byte length followed by that many bytes of UTF-8 JSON, capped at 256 KiB.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Services.Admin {
    public class AdminRequest {
        public string Command { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Xml { get; set; }
        public string Pattern { get; set; }
        public bool Subfolders { get; set; }
        public string Option { get; set; }
    }

    public class AdminResponse {
        public bool Ok { get; set; }
        /// <summary>ok | denied | failed</summary>
        public string Code { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// These factories keep Ok and Code in step: Ok is true only when Code is ok.
        /// </summary>
        public static AdminResponse Success(string message = null) {
            return new AdminResponse { Ok = true, Code = "ok", Message = message };
        }

        public static AdminResponse Denied(string message) {
            return new AdminResponse { Ok = false, Code = "denied", Message = message };
        }

        public static AdminResponse Failed(string message) {
            return new AdminResponse { Ok = false, Code = "failed", Message = message };
        }
    }

    /// <summary>
    /// 4-byte length prefix then UTF-8 JSON.
    /// </summary>
    public static class AdminWire {
        public const string PipeName = "DraleRel.Admin.1";
        public const int MaxMessageBytes = 256 * 1024;

        public static void Write(Stream s, object message) {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            // The size is checked before anything is written, so an oversized message leaves no
            // partial frame on the stream.
            if (body.Length > MaxMessageBytes) {
                throw new InvalidDataException("message too large");
            }
            // BitConverter uses the machine's byte order, and Read decodes the header the same
            // way.
            s.Write(BitConverter.GetBytes(body.Length), 0, 4);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        public static T Read<T>(Stream s) where T : class {
            byte[] head = ReadExactly(s, 4);
            // Null means the stream ended before a full header or body arrived.
            if (head == null) {
                return null;
            }
            int length = BitConverter.ToInt32(head, 0);
            // Example: a header of 300000 exceeds 262144 and throws; zero or negative lengths
            // throw too, before any body buffer is allocated.
            if (length <= 0 || length > MaxMessageBytes) {
                throw new InvalidDataException("bad message length");
            }
            byte[] body = ReadExactly(s, length);
            if (body == null) {
                return null;
            }
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body));
        }

        private static byte[] ReadExactly(Stream s, int n) {
            byte[] buffer = new byte[n];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so this loops; a return of 0 means
            // end of stream.
            while (read < n) {
                int r = s.Read(buffer, read, n - read);
                if (r <= 0) {
                    return null;
                }
                read += r;
            }
            return buffer;
        }
    }
}
