/*
 * Integration tests against the configured database, plus one in-memory engine test. The
 * constructor empties every table, and xUnit builds a new instance per test, so each test starts
 * from empty tables. RunServiceUntil starts the service and polls a condition every 250 ms for up
 * to 30 seconds. It stops the service in all cases, even when the assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NPoco;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data.Dashboard;
using Shared.Web.Common.Entities;
using Shared.Web.Common.Entities.Templates;
using Shared.Web.Common.Entities.TopSql;
using Xunit;

namespace SelraNia.Calculations.Service.Tests {
    public class CalculationsServiceTests {
        private Database db = WebModal.Modal.GetDB(false);

        public CalculationsServiceTests() {
            db.Execute(@"TRUNCATE ""ABCalculationsQueue"", ""ItemValues"", ""Items"", ""FieldsRelations"", ""Fields"", ""Templates""");
        }

        private long AddField(string name, long templateID, string formula) {
            // RETURNING hands back the generated key, which links the relation and keys the item's
            // values.
            long fieldID = db.ExecuteScalar<long>(@"INSERT INTO ""Fields"" (""Name"") VALUES (@0) RETURNING ""FieldID""", name);
            db.Execute(@"INSERT INTO ""FieldsRelations"" (""TemplateID"", ""FieldID"", ""Formula"") VALUES (@0, @1, @2)", templateID, fieldID, formula);
            return fieldID;
        }

        private void RunServiceUntil(Func<bool> condition) {
            CalculationsService service = new CalculationsService();
            service.Start();
            try {
                DateTime deadline = DateTime.Now.AddSeconds(30);
                while (!condition()) {
                    Assert.True(DateTime.Now < deadline, "timed out");
                    Thread.Sleep(250);
                }
            } finally {
                service.Stop();
            }
        }

        private int QueueCount() {
            return db.ExecuteScalar<int>(@"SELECT count(*) FROM ""ABCalculationsQueue""");
        }

        [Fact]
        public void QueuePassCalculatesSavesAndRefreshesCache() {
            long templateID = db.ExecuteScalar<long>(@"INSERT INTO ""Templates"" (""Name"") VALUES (@0) RETURNING ""ID""", "Order");
            long price = AddField("Price", templateID, null);
            long qty = AddField("Qty", templateID, null);
            long total = AddField("Total", templateID, "[Price] * [Qty]");
            long label = AddField("Label", templateID, "'Order {Total}'");
            // Qty is stored wrapped in tags to check that stripping happens before the value binds
            // as a number.
            Item item = WebModal.Modal.CreateItemAsAdmin(new Item {
                TemplateID = templateID,
                Values = new Dictionary<long, string> { { price, "2.5" }, { qty, "<b>4</b>" } }
            });
            // The queue row is what makes the service process the document.
            db.Insert(new ABCalculationsQueue { DocID = item.DocID, QueueDate = DateTime.Now });

            // An empty queue is the signal that the pass has finished.
            RunServiceUntil(() => QueueCount() == 0);

            Dictionary<long, string> values = db.Dictionary<long, string>(@"SELECT ""FieldID"", ""Value"" FROM ""ItemValues"" WHERE ""DocID"" = @0", item.DocID);
            // 2.5 times 4 as decimals keeps one decimal place, which gives 10.0.
            Assert.Equal("10.0", values[total]);
            Assert.Equal("Order 10.0", values[label]);
            string cache = db.ExecuteScalar<string>(@"SELECT ""JSONCache"" FROM ""Items"" WHERE ""DocID"" = @0", item.DocID);
            // The spacing matches how json_object_agg renders its pairs.
            Assert.Contains(@"""Total"" : ""10.0""", cache);
            Assert.Contains(@"""Label"" : ""Order 10.0""", cache);
        }

        [Fact]
        public void FailingEntryIsRetriedThenDeletedAtFive() {
            // No document 404 exists after truncation, so processing fails. Starting at 4 retries
            // leaves one failure before the expected deletion.
            ABCalculationsQueue q = new ABCalculationsQueue { DocID = 404, RetriesCount = 4, QueueDate = DateTime.Now };
            db.Insert(q);
            bool reachedFive = false;

            RunServiceUntil(() => {
                // The count is sampled on each poll and remembered with |=, because the row
                // disappears once it is deleted.
                reachedFive |= db.ExecuteScalar<int?>(@"SELECT ""RetriesCount"" FROM ""ABCalculationsQueue"" WHERE ""ID"" = @0", q.ID) == 5;
                return QueueCount() == 0;
            });

            Assert.True(reachedFive);
        }

        [Fact]
        public void DateResultIsFormattedWithTimeOnlyWhenUseDateTime() {
            Template template = new Template { ID = 1 };
            TemplatesFields fields = new TemplatesFields {
                FieldRelations = new List<FieldsRelation> { new FieldsRelation { TemplateID = 1, FieldID = 2, Formula = "[Due]" } },
                FieldsDic = new Dictionary<long, Field> { { 1, new Field { FieldID = 1, Name = "Due" } }, { 2, new Field { FieldID = 2, Name = "Copy" } } }
            };
            // Only StripHtml is set, as the identity function, and a DateTime result never reaches
            // ReplaceBookmarkValues.
            DelegateWrapper wrapper = new DelegateWrapper { StripHtml = s => s };

            foreach (bool useDateTime in new[] { true, false }) {
                // The value with a time fails the decimal parse and binds as a DateTime, so [Due]
                // evaluates to one.
                Item item = new Item { Template = template, Values = new Dictionary<long, string> { { 1, "2026-03-04 10:30" } } };
                new CalculatorEngine(wrapper, fields, null, useDateTime).GetCalculatedItems(item, new List<long> { 2 });
                Assert.Equal(useDateTime ? "2026-03-04 10:30" : "2026-03-04", item.Values[2]);
            }
        }
    }
}
