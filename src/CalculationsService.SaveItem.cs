/*
 * Upserts the item's computed values. It writes only fields that have a formula in a relation for
 * the item's template and an entry in item.Values, so input values are left untouched.
 */
using System;
using System.Linq;
using NPoco;
using Shared.Web.Common.Entities;
using Shared.Web.Common.Entities.Templates;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Calculations.Service {
    public partial class CalculationsService {
        /// <summary>
        /// Saves the item's values of its template's formula fields into "ItemValues".
        /// </summary>
        private void SaveItem(Item item, TemplatesFields template) {
            Database db = WebModal.Modal.GetDB(false);
            foreach (FieldsRelation fr in template.FieldRelations.Where(fr => fr.TemplateID == item.Template.ID && !String.IsNullOrEmpty(fr.Formula) && item.Values.ContainsKey(fr.FieldID))) {
                // ON CONFLICT needs a unique constraint on (DocID, FieldID). When a row already
                // exists, its Value is replaced instead of a duplicate being added.
                db.Execute(@"INSERT INTO ""ItemValues"" (""DocID"", ""FieldID"", ""Value"") VALUES (@0, @1, @2)
                    ON CONFLICT (""DocID"", ""FieldID"") DO UPDATE SET ""Value"" = EXCLUDED.""Value""", item.DocID, fr.FieldID, item.Values[fr.FieldID]);
            }
        }
    }
}
