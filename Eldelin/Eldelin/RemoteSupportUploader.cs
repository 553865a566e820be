/*
 * Uploads one named file to a support URL in three HTTP calls: a GET with action=init and the file
 * name, a GET with action=starting, and a POST with action=upload carrying the bytes. Start must
 * be called before Finish. Responses are disposed unread, and HTTP tracing is on when the
 * pushtrace command-line option is present.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Net.Http;
using ICSharpCode.SharpZipLib.Zip;
using Base;

namespace Eldelin
{
    public class RemoteSupportUploader
    {
        string _filename;
        string _uploadurl;

        public RemoteSupportUploader(string filename, string uploadurl)
        {
            _filename = filename;
            _uploadurl = uploadurl;
        }

        public async Task Start()
        {
            using (await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Get, new EasyHttp.Params() {
                Trace = EldelinCommandLine.Get("pushtrace") != null,
                Url = _uploadurl,
                UrlQueryString = new Dictionary<string, string> {
                    { "action",   "init" },
                    { "filename", _filename }
                },
            })) {}
        }

        /// <summary>
        /// size is sent only for seekable streams; for example, a 1,048,576-byte file gives
        /// size=1048576. Any exception is logged and not rethrown, so callers cannot tell a failed
        /// upload from a finished one. Start, by contrast, lets its errors through.
        /// </summary>
        public async Task Finish(Stream stream)
        {
            try {
                var parms = new Dictionary<string,string>() {
                    { "action", "starting" }
                };
                if (stream.CanSeek)
                    parms["size"] = stream.Length.ToString();

                // Tell the server we're starting the upload
                using (await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Get, new EasyHttp.Params() {
                    Trace = EldelinCommandLine.Get("pushtrace") != null,
                    Url = _uploadurl,
                    UrlQueryString = parms
                })) {}

                using (await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Post, new EasyHttp.Params()
                {
                    Trace = EldelinCommandLine.Get("pushtrace") != null,
                    Url = _uploadurl,
                    UrlQueryString = new Dictionary<string,string> {
                                         { "action", "upload" }
                                     },
                    Content = EasyHttp.ContentFromStream(stream, "application/octet-stream")
                })) {}
            }
            catch(Exception e) {
                Log.WriteError(e.ToString());
            }
        }
    }
}
