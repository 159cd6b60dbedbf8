/*
 * Data access over PostgreSQL through NPoco, with each method opening a new Database from the
 * SelraNia connection string. WebModal inserts documents with their values, builds a template's
 * field set and rebuilds a document's JSONCache from ItemValues. TemplateModal loads every field
 * relation and field, and DashboardModal builds a principal and reads the UseDateTime setting.
 * ItemNumeratorHelper fills {Name} bookmarks from a document's values by way of GetFullTemplate.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using NPoco;
using Npgsql;
using Shared.Web.Common.Entities;
using Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Data.Dashboard {
    public partial class WebModal {
        public static WebModal Modal = new WebModal();

        public Database GetDB(bool keepConnectionAlive) {
            string connectionString = ConfigurationManager.ConnectionStrings["SelraNia"].ConnectionString;
            return new Database(connectionString, DatabaseType.PostgreSQL, NpgsqlFactory.Instance) { KeepConnectionAlive = keepConnectionAlive };
        }

        /// <summary>
        /// Sets the document's JSONCache to its values as a JSON object keyed by field name.
        /// </summary>
        public void UpdateItemJSONCache(long docID, long userID, bool background = false) {
            // json_object_agg yields NULL over no rows, so COALESCE stores {} for a document
            // without values. With values, it gives text such as {"Total" : "10.0"}.
            GetDB(false).Execute(@"UPDATE ""Items"" SET ""JSONCache"" = COALESCE((SELECT json_object_agg(f.""Name"", v.""Value"")
                FROM ""ItemValues"" v JOIN ""Fields"" f ON f.""FieldID"" = v.""FieldID"" WHERE v.""DocID"" = @0)::text, '{}') WHERE ""DocID"" = @0", docID);
        }

        public TemplatesFields GetFullTemplate(long templateID) {
            // All relations are loaded and then filtered to the template, while FieldsDic keeps
            // every field, so lookups by FieldID still work for any field.
            TemplatesFields all = TemplateModal.Modal.GetTemplates(1, true);
            return new TemplatesFields {
                FieldRelations = all.FieldRelations.Where(fr => fr.TemplateID == templateID).ToList(),
                FieldsDic = all.FieldsDic
            };
        }

        public Item CreateItemAsAdmin(Item item) {
            Database db = GetDB(false);
            // The values are inserted under the DocID that the insert gives the item. A null
            // Values throws after the Items row already exists.
            db.Insert(item);
            foreach (KeyValuePair<long, string> value in item.Values) {
                db.Execute(@"INSERT INTO ""ItemValues"" (""DocID"", ""FieldID"", ""Value"") VALUES (@0, @1, @2)", item.DocID, value.Key, value.Value);
            }
            return item;
        }
    }

    public class TemplateModal {
        public static TemplateModal Modal = new TemplateModal();

        public TemplatesFields GetTemplates(long userID, bool ignoreRights) {
            Database db = WebModal.Modal.GetDB(false);
            return new TemplatesFields {
                FieldRelations = db.Fetch<FieldsRelation>(@"ORDER BY ""ID"""),
                FieldsDic = db.Fetch<Field>().ToDictionary(f => f.FieldID)
            };
        }
    }

    public class DashboardModal {
        public static DashboardModal Modal = new DashboardModal();

        public IPrincipal GetPrincipal(long userID, bool fromCache) {
            // Roles come from the static PrincipalInfo flag, not from the user.
            string[] roles = PrincipalInfo.IsApplicationAdministrator ? new string[] { "Administrator" } : new string[0];
            return new GenericPrincipal(new GenericIdentity(userID.ToString()), roles);
        }

        public bool UseDateTime() {
            // Throws when the setting is missing or is neither true nor false.
            return Boolean.Parse(ConfigurationManager.AppSettings["UseDateTime"]);
        }
    }
}

namespace SelraNia.Server.Data.Dashboard.BusinessLogic {
    public class ItemNumeratorHelper {
        public static ItemNumeratorHelper Instance = new ItemNumeratorHelper();

        /// <summary>
        /// Replaces each {Field Name} in the text by the item's value of that field; other text stays.
        /// </summary>
        public string ReplaceBookmarkValues(string text, Item item) {
            // A null TemplateID throws here.
            TemplatesFields template = WebModal.Modal.GetFullTemplate(item.TemplateID.Value);
            return Regex.Replace(text, @"\{([^{}]+)\}", m => {
                // A name matches only a field related to the template. An unknown name, or one
                // without a value, keeps its braces, while {Total} with Total 10.0 becomes 10.0.
                Field f = template.FieldsDic.Values.FirstOrDefault(fd => fd.Name == m.Groups[1].Value && template.FieldRelations.Any(fr => fr.FieldID == fd.FieldID));
                return f != null && item.Values.ContainsKey(f.FieldID) ? item.Values[f.FieldID] : m.Value;
            });
        }
    }
}
