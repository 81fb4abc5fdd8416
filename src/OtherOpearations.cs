/*
 * Queries Microsoft Graph's /v1.0/domains endpoint with a bearer token and returns the id of the
 * domain flagged as default, reporting failures through the ref Error string.
 */
using System;
using System.Linq;
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    public class OtherOpearations
    {
        


        public string GetDomainName(string Token, ref string Error)
        {
            string strDomainName = "";
            try
            {
                RestClient objRestClient = new RestClient("https://graph.microsoft.com");
                RestRequest objRestRequest = new RestRequest("/v1.0/domains", Method.Get);

                objRestRequest.AddHeader("Authorization", "Bearer " + Token);

                // Blocks on the async call through .Result so the method stays synchronous for its
                // callers.
                var response = objRestClient.ExecuteAsync(objRestRequest).Result;

                if (!response.IsSuccessful)
                {
                    // On a non-success status the raw response body becomes Error and the empty
                    // string is returned; on success Error is left as the caller passed it.
                    Error = response.Content;
                    return strDomainName;
                }
                var domains = JsonConvert.DeserializeObject<DomainResponse>(response.Content);

                // If no entry has isDefault set, FirstOrDefault yields null and the ?. operator
                // makes the result null rather than empty.
                strDomainName = domains.value.FirstOrDefault(d => d.isDefault)?.id;

            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return strDomainName;
        }
    }
}
