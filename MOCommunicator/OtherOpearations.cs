using System;
using System.Collections.Generic;
using System.Linq;
using CommonAPI;
using RestSharp;
using Newtonsoft.Json;
namespace MOCommunicator
{
    public class OtherOpearations
    {
        /// <summary>
        /// Returns the tenant's default domain id; Error is set when the request or the reading of
        /// its answer fails.
        /// </summary>
        public string GetDomainName(string Token,ref string Error)
        {
            try
            {
                string DomainName = "";
                var client = new RestClient(ServiceUrls.Graph);

                var request = new RestRequest("/v1.0/domains", Method.Get);
                request.AddHeader("Authorization", "Bearer " + Token);
                var response = client.ExecuteAsync(request).Result;
                if (!response.IsSuccessful)
                {
                    Error = response.Content;
                }

                // On a failed call the body is still parsed; a non-JSON body throws and the catch
                // returns an empty string with Error set, and no default domain gives null.
                DomainName = JsonConvert.DeserializeObject<DomainResponse>(response.Content).value?.FirstOrDefault(d => d.isDefault)?.id;
                return DomainName;


            }
            catch (Exception ex)
            {
                if (string.IsNullOrEmpty(Error)) Error = ex.Message;
                return "";
            }
        }
    }
    /// <summary>
    /// Shape of one entry in the domains list; property names match the JSON keys.
    /// </summary>
    public class Domain
    {
        public string id { get; set; }
        public bool isDefault { get; set; }
        public bool isVerified { get; set; }
    }

    public class DomainResponse
    {
        public List<Domain> value { get; set; }
    }
}
