/*
 * Builds and sends one HTTP GET or POST through a single static HttpClient, appending escaped
 * query pairs to the URL and, with Trace, logging the request and its status code;
 * ContentFromStream wraps a stream as a body with a given content type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Base {
	/// <summary>
	/// One HTTP request on a shared HttpClient; the caller disposes the response.
	/// </summary>
	public static class EasyHttp {
		public enum HttpMethod {
			Get,
			Post
		}

		public class Params {
			public bool Trace;
			public string Url;
			public Dictionary<string, string> UrlQueryString;
			public HttpContent Content;
		}

		private static readonly HttpClient _client = new HttpClient();

		public static async Task<HttpResponseMessage> QueryAsync(HttpMethod method, Params p) {
			var url = p.Url;
			if (p.UrlQueryString != null && p.UrlQueryString.Count != 0)
				url += (url.Contains('?') ? "&" : "?") + string.Join("&", p.UrlQueryString.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
			var req = new HttpRequestMessage(method == HttpMethod.Get ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post, url) { Content = p.Content };
			if (p.Trace)
				Log.WriteInfo($"[http] {method} {url}");
			var resp = await _client.SendAsync(req);
			if (p.Trace)
				Log.WriteInfo($"[http] {method} {url}: {(int)resp.StatusCode}");
			return resp;
		}

		public static HttpContent ContentFromStream(Stream stream, string contentType) {
			var content = new StreamContent(stream);
			content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
			return content;
		}
	}
}
