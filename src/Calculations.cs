/*
 * Evaluates formula fields of a document with NCalc, writes each result back into the document's
 * values, and loads documents into a caller-held cache. CalculatorEngine takes HTML stripping and
 * bookmark replacement from the DelegateWrapper callbacks, so the caller decides how those steps
 * work. For each requested field, it finds the formula, binds every current value as a parameter
 * named after its field, evaluates the formula and formats the result as text. Results go back
 * into item.Values before the next field is handled, so the order of the field list decides which
 * results later formulas can use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using NCalc;
using NPoco;
using SelraNia.Server.Data.Dashboard;
using Shared.Web.Common.Entities;
using Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations {
    /// <summary>
    /// Callbacks supplied by the caller. The engine here calls only StripHtml and
    /// ReplaceBookmarkValues, and a null callback throws when it is reached.
    /// </summary>
    public class DelegateWrapper {
        public Func<string, Item, string> GetCalculatedValueFromExitPoint { get; set; }
        public Func<Item, List<string>> GetCcUsers { get; set; }
        public Func<Item, List<string>> GetToUsers { get; set; }
        public Func<long, TemplatesFields> GetFullTemplate { get; set; }
        public Func<string, Item, string> ReplaceBookmarkValues { get; set; }
        public Func<string, string> StripHtml { get; set; }
        public Func<Item, Item> CreateItemAsAdmin { get; set; }
    }

    public class CalculatorEngine {
        private DelegateWrapper delegateWrapper;
        private TemplatesFields template;
        private bool useDateTime;

        public CalculatorEngine(DelegateWrapper delegateWrapper, TemplatesFields template, IPrincipal principal, bool useDateTime) {
            this.delegateWrapper = delegateWrapper;
            this.template = template;
            this.useDateTime = useDateTime;
        }

        /// <summary>
        /// Calculates the fields in the given order, each result set into item.Values so later formulas read it.
        /// </summary>
        public List<Item> GetCalculatedItems(Item item, List<long> fields, bool background = false) {
            foreach (long fieldID in fields) {
                // First throws InvalidOperationException when the template has no relation with a
                // formula for this field, and item.Template must be set.
                FieldsRelation relation = template.FieldRelations.First(fr => fr.TemplateID == item.Template.ID && fr.FieldID == fieldID && !String.IsNullOrEmpty(fr.Formula));
                Expression expression = new Expression(relation.Formula);
                foreach (KeyValuePair<long, string> value in item.Values) {
                    // Every value becomes a parameter under its field's name, including results
                    // written earlier in this loop, so a formula refers to [Price]. A value whose
                    // FieldID is missing from FieldsDic throws KeyNotFoundException.
                    expression.Parameters[template.FieldsDic[value.Key].Name] = ToParameter(delegateWrapper.StripHtml(value.Value));
                }

                object result = expression.Evaluate();
                if (result is DateTime) {
                    item.Values[fieldID] = ((DateTime)result).ToString(useDateTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
                } else if (result is string) {
                    // Text results have their {Name} bookmarks filled, so 'Order {Total}' becomes
                    // Order 10.0 once Total holds 10.0.
                    item.Values[fieldID] = delegateWrapper.ReplaceBookmarkValues((string)result, item);
                } else {
                    // Numbers use the invariant culture, and a decimal keeps its scale: 2.5 * 4
                    // gives 10.0, not 10.
                    item.Values[fieldID] = Convert.ToString(result, CultureInfo.InvariantCulture);
                }
            }
            return new List<Item> { item };
        }

        /// <summary>
        /// Decimal is tried before DateTime, so "4" binds as a number. Text that parses as neither
        /// stays a string.
        /// </summary>
        private static object ToParameter(string value) {
            decimal number;
            DateTime date;
            if (Decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
                return number;
            }
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
                return date;
            }
            return value;
        }
    }
}

namespace SelraNia.Server.Calculations.Utilities {
    public static class ItemCacheHelper {
        /// <summary>
        /// The item from the cache, else loaded with its Template and Values and cached; a missing DocID throws.
        /// </summary>
        public static Item GetItem(long docID, ref Dictionary<long, Item> cache) {
            // The dictionary is filled in place, so repeat calls for the same DocID skip the
            // database. A null TemplateID leaves Template null.
            if (!cache.ContainsKey(docID)) {
                Database db = WebModal.Modal.GetDB(false);
                Item item = db.SingleById<Item>(docID);
                item.Template = item.TemplateID.HasValue ? db.SingleById<Template>(item.TemplateID.Value) : null;
                item.Values = db.Dictionary<long, string>(@"SELECT ""FieldID"", ""Value"" FROM ""ItemValues"" WHERE ""DocID"" = @0", docID);
                cache[docID] = item;
            }
            return cache[docID];
        }
    }
}
