/*
 * Builds a multipart/form-data body in memory and sends it through NetworkTools.HttpRequestEx as a
 * POST. Each PostParam becomes one part. Parts whose value is a FileParameter carry a filename, a
 * content type and raw bytes; every other value is written as text. The boundary, body and
 * multipart flag are stored on the caller's HttpParams, so that object is changed by the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CoreLibrary
{
    public static class MultiPartUpload
    {
        private static readonly Encoding Encoding = Encoding.UTF8;

        /// <summary>
        /// Returns only the response body; the status code and cookies in the HttpReturn are
        /// dropped.
        /// </summary>
        public static string DoFormPost(HttpParams inputs, List<PostParam> postParameters)
        {
            // The "N" format gives 32 hex digits with no dashes, so the boundary is ten dashes
            // followed by those digits, which is unlikely to appear inside any part.
            string formDataBoundary = string.Format("----------{0:N}", Guid.NewGuid());
            var formData = GetMultipartFormData(postParameters, formDataBoundary);

            inputs.IsMultiPart = true;
            inputs.MultiPartBoundary = formDataBoundary;
            inputs.MultiPartData = formData;

            var resp = NetworkTools.HttpRequestEx(inputs);
            return resp.Body;
        }

        /// <summary>
        /// Each part starts with "--boundary". The footer adds "\r\n--boundary--\r\n". For example,
        /// parameters a=1 and b=2 produce: --B, the a header, a blank line, 1, CRLF, --B, the b
        /// header, a blank line, 2, then the footer.
        /// </summary>
        private static byte[] GetMultipartFormData(List<PostParam> postParameters, string boundary)
        {
            Stream formDataStream = new MemoryStream();
            bool needsCRLF = false;

            foreach (PostParam param in postParameters)
            {
                // Add a CRLF to allow multiple parameters to be added.
                // Skip it on the first parameter, add it to subsequent parameters.
                if (needsCRLF)
                    formDataStream.Write(Encoding.GetBytes("\r\n"), 0, Encoding.GetByteCount("\r\n"));

                needsCRLF = true;

                // FileName defaults to the key and ContentType to application/octet-stream when
                // they are null. A null File array would throw at its Length.
                if (param.Value is FileParameter)
                {
                    FileParameter fileToUpload = (FileParameter)param.Value;

                    // Add just the first part of this param, since we will write the file data directly to the Stream
                    string header = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\";\r\nContent-Type: {3}\r\n\r\n",
                        boundary,
                        param.Key,
                        fileToUpload.FileName ?? param.Key,
                        fileToUpload.ContentType ?? "application/octet-stream");

                    formDataStream.Write(Encoding.GetBytes(header), 0, Encoding.GetByteCount(header));

                    // Write the file data directly to the Stream, rather than serializing it to a string.
                    formDataStream.Write(fileToUpload.File, 0, fileToUpload.File.Length);
                }
                else
                {
                    // The value goes through string.Format, so it is sent as its ToString() text
                    // and a null value becomes an empty part.
                    string postData = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}",
                        boundary,
                        param.Key,
                        param.Value);
                    formDataStream.Write(Encoding.GetBytes(postData), 0, Encoding.GetByteCount(postData));
                }
            }

            // Add the end of the request.  Start with a newline
            string footer = "\r\n--" + boundary + "--\r\n";
            formDataStream.Write(Encoding.GetBytes(footer), 0, Encoding.GetByteCount(footer));

            // Dump the Stream into a byte[]
            formDataStream.Position = 0;
            byte[] formData = new byte[formDataStream.Length];
            formDataStream.Read(formData, 0, formData.Length);
            formDataStream.Close();

            return formData;
        }

    }

    /// <summary>
    /// Key is the form field name. Value is either a FileParameter or any object sent as text.
    /// </summary>
    public class PostParam
    {
        public string Key;
        public object Value;

        public PostParam(string key, object value)
        {
            this.Value = value;
            this.Key = key;
        }
    }

    public class FileParameter
    {
        public byte[] File { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }

        /// <summary>
        /// The shorter constructors chain down to the three-argument one with nulls, which
        /// GetMultipartFormData later replaces with defaults.
        /// </summary>
        public FileParameter(byte[] file) : this(file, null)
        {
        }

        public FileParameter(byte[] file, string filename) : this(file, filename, null)
        {
        }

        public FileParameter(byte[] file, string filename, string contenttype)
        {
            File = file;
            FileName = filename;
            ContentType = contenttype;
        }
    }

}
