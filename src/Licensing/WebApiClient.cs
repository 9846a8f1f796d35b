/*
 * Fetches licence tokens from a JSON web API over HttpClient. The constructor changes process-wide
 * TLS and proxy settings and picks the base address from the registry or a built-in default.
 * GetValidResponse sends the token request as a GET query, reads the reply and turns every failure
 * into a MessageException or UserCancelException.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;

namespace MiteFen.Licensing {
  class WebApiClient : IDisposable {
    static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    readonly HttpClient _client;

    public WebApiClient() {
      // Needed to support TLS 1.2
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

      // Disable support for SSL3, as it's been broken for a while
      // See https://en.wikipedia.org/wiki/Transport_Layer_Security
      ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;

      _client = new HttpClient {
        BaseAddress = new Uri(GL.GetApplicationRegistryValueLMCU("LicenceServer") as string ?? "http://www.licence-server.example/api/".Replace("http:", "https:"))
      };
      _client.DefaultRequestHeaders.Accept.Clear();
      _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

      WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
    }

    async Task<TokenResponse> GetValidResponse(TokenRequest tokenRequest) {
      // e.g. https://host.example/api/licence/token?key=abc-123&deviceID=deviceID&deviceName=deviceName&product=E4&version=4.1&trial=False&forceDeactivate=False&autoDeactivate=False
      string url = $"licence/token?{Utils.GetQueryString(tokenRequest)}";
      try {
        HttpResponseMessage response = await _client.GetAsync(url);

        // A non-success status throws HttpRequestException, which the last catch reports as "Could
        // not connect to server".
        response.EnsureSuccessStatusCode();
        object result = await response.Content.ReadAsAsync<TokenResponse>();
        var tokenResponse = result as TokenResponse;

        if (tokenResponse == null) {
          throw new UnexpectedException("empty response received from server");
        }

        if (!string.IsNullOrEmpty(tokenResponse.ErrorMessage)) {
          // An invalid key is logged and returned rather than thrown, so callers must check
          // InvalidKey themselves.
          if (tokenResponse.InvalidKey) {
            log.Info($"Server reported invalid key: {tokenResponse.ErrorMessage}");
          } else {
            throw new MessageException(tokenResponse.ErrorMessage);
          }
        }

        return tokenResponse;
      } catch (OperationCanceledException) {
        throw new UserCancelException();
      } catch (MessageException ex) {
        log.Error($"Error message received from server: {ex.Message}");
        // The catch order matters: server messages are rethrown unchanged here and would otherwise
        // be rewrapped by the general catch.
        throw;
      } catch (UnexpectedException ex) {
        log.Error($"Unexpected exception: {ex.Message}");
        throw new MessageException($"Unexpected exception: {ex.Message}");
      } catch (Exception ex) {
        // this can e.g. happen if there's no internet connection
        log.Error("Error trying to connect to server", ex);
        throw new MessageException($"Could not connect to server: {ex.Message}");
      }
    }

    public Task<TokenResponse> GetValidLicenceResponse(TokenRequest tokenRequest) =>
      GetValidResponse(tokenRequest);

    public void Dispose() {
      _client?.Dispose();
    }
  }
}
