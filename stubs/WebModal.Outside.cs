// Stand-in: the mail directory and the customers' exit points are outside this back end,
// so these answer no users and no value.
using System.Collections.Generic;
using Shared.Web.Common.Entities;

namespace SelraNia.Server.Data.Dashboard {
    public partial class WebModal {
        public List<string> GetToUsers(Item item) {
            return new List<string>();
        }

        public List<string> GetCcUsers(Item item) {
            return new List<string>();
        }

        public string GetCalculatedValueFromExitPoint(string exitPoint, Item item) {
            return null;
        }
    }
}
