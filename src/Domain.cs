/*
 * Shapes for deserializing a JSON domain list: DomainResponse wraps a value array of Domain
 * entries carrying id, default and verified flags.
 */
using System.Collections.Generic;
using CommonAPI;
using LocalOprations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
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
