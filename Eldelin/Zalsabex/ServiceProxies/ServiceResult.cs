/*
 * Sends a JSON body to a service by POST and turns the outcome into a Status. The base URL comes
 * from the caller, else from -servicesurl. HTTP status codes are classified after the response
 * arrives, and cancellation and HttpRequestException become timeout and network-error results. Any
 * other exception is not caught here and faults the returned task.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Base;
using Eldelin;

namespace Zalsabex.Analytics {
    public enum Status {
        Success,
        NetworkError,
        NetworkTimeout,
        ServiceUnavailable,
        InvalidRequest,
        UnexpectedError
    }

    /// <summary>
    /// The outcome of a call to a service.
    /// </summary>
    public class ServiceResult {
        public Status Status { get; }

        public bool IsSuccess {
            get { return Status == Status.Success; }
        }

        public ServiceResult(Status status) {
            Status = status;
        }

        /// <summary>
        /// POSTs body as JSON to baseUrl (else -servicesurl) plus path; an unset URL logs an error
        /// and reports a network error.
        /// </summary>
        internal static async Task<ServiceResult> PostJson(string baseUrl, string path, JDictionary body) {
            // Only null falls back to the command line. An empty string passed in is not replaced
            // and is rejected by the check below.
            baseUrl ??= EldelinCommandLine.Get("servicesurl");
            if (string.IsNullOrEmpty(baseUrl)) {
                Log.WriteError($"[services] no -servicesurl given, not sending {path}");
                return new ServiceResult(Status.NetworkError);
            }
            try {
                using (var resp = await EasyHttp.QueryAsync(EasyHttp.HttpMethod.Post, new EasyHttp.Params {
                    Url = baseUrl.TrimEnd('/') + "/" + path,
                    Content = new StringContent(body.ToOneLine(), Encoding.UTF8, "application/json"),
                })) {
                    var code = (int)resp.StatusCode;
                    // IsSuccessStatusCode holds for 200 to 299.
                    if (resp.IsSuccessStatusCode)
                        return new ServiceResult(Status.Success);
                    if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                        return new ServiceResult(Status.ServiceUnavailable);
                    // For example, 404 gives InvalidRequest, while 500 or an unfollowed 302 gives
                    // UnexpectedError. 503 was already handled above.
                    return new ServiceResult(code >= 400 && code < 500 ? Status.InvalidRequest : Status.UnexpectedError);
                }
            } catch (TaskCanceledException) {
                return new ServiceResult(Status.NetworkTimeout);
            } catch (HttpRequestException e) {
                Log.WriteWarning($"[services] {path}: {e.Message}");
                return new ServiceResult(Status.NetworkError);
            }
        }
    }
}
