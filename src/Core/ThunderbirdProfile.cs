using System.Collections.Generic;
using System.Linq;
using EvlaRio.Core.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EvlaRio.Core.Setup
{
    public static class ThunderbirdProfile
    {
        /// <summary>The setup file for the add-in inside Thunderbird; an account's own server wins over the shared one.</summary>
        public static string SetupJson(string apiServer, bool makeDefault, SetupServer server, IEnumerable<SetupAccount> accounts, AddinLogin addin)
        {
            return JsonConvert.SerializeObject(new
            {
                ApiServer = apiServer,
                MakeDefault = makeDefault,
                Accounts = accounts.Select(a => new { a.Address, a.Password, Server = a.Server ?? server }),
                Addin = addin
            }, Formatting.Indented, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }
    }
}
