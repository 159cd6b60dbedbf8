/*
 * Runs as a Windows service that polls a database calculation queue on a timer and processes each
 * queued document in turn. For each row still under the retry limit, it loads the document,
 * collects the template fields that carry formulas, runs the calculation engine in background
 * mode, saves each calculated item and refreshes the document's JSON cache. A row is deleted after
 * success or once its retries are used up. A failed row gets its retry count raised and is saved
 * back for the next poll. A lock makes timer callbacks run one at a time, and Program.Main hands
 * the service to the Service Control Manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using SelraNia.Common.Logging;

namespace SelraNia.Calculations.Service {
    using NPoco;
    using SelraNia.Common.Config;
    using SelraNia.Server.Data.Dashboard;
    using SelraNia.Server.Data.Dashboard.BusinessLogic;
    using SelraNia.Server.Common.Helpers;
    using Shared.Web.Common.Entities;
    using Shared.Web.Common.Entities.Templates;
    using Shared.Web.Common.Entities.TopSql;
    using SelraNia.Server.Calculations;
    using SelraNia.Server.Calculations.Utilities;
    using System.ComponentModel;
    using System.Timers;

    public partial class CalculationsService : ServiceBase {

        /// <summary>
        /// A row is processed only while its retry count is below this value, so with 5 it gets at
        /// most five attempts (counts 0 to 4) before being logged and deleted.
        /// </summary>
        const int MAX_RETRIES_COUNT = 5;
        private IContainer components = null;
        private Timer timer = null;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so this lock keeps a slow
        /// poll from overlapping the next one.
        /// </summary>
        private object locker = new object();

        public CalculationsService() {
            Log.GetLog().Debug("CalculationsService ctor start");
            GlobalSettings.IsServer = true;

            InitializeComponent();
            
            // The handler only logs; it does not stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Log.GetLog().Debug("CalculationsService ctor end");
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Exception ex = (Exception)e.ExceptionObject;
            Log.GetLog().Error("CurrentDomain_UnhandledException", ex);
        }

        /// <summary>
        /// Calls OnStart directly, so polling can start without the Service Control Manager.
        /// </summary>
        public void Start() {
            this.OnStart(null);
        }

        /// <summary>
        /// Needs the timer that InitializeComponent created. Errors are logged and swallowed, so a
        /// start failure does not stop the service from reporting itself as started.
        /// </summary>
        protected override void OnStart(string[] args) {
            try {
                Log.GetLog().Info("Entering CalculationsService OnStart");
                timer.Interval = 5000;
                timer.Enabled = true;
                timer.Start();
                Log.GetLog().Info("Exiting CalculationsService OnStart");
            } catch (Exception ex) {
                Log.GetLog().Error("Error in CalculationsService OnStart", ex);
            }
        }

        protected override void OnStop() {
            Log.GetLog().Info("CalculationsService Stop");
            timer.Enabled = false;
            timer.Stop();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e) {
            this.OnTimerElapsed();
        }

        private void OnTimerElapsed() {
            Log.GetLog().Debug("Entering OnTimerElapsed");
            lock (locker) {
                try {
                    Log.GetLog().Debug("OnTimerElapsed - Getting queue from DB");
                    Database db = WebModal.Modal.GetDB(false);

                    // Fetch with no query reads every row of the queue table.
                    IList<ABCalculationsQueue> qi = db.Fetch<ABCalculationsQueue>();
                    Log.GetLog().DebugFormat("OnTimerElapsed - Queue count from DB: {0}", qi.Count);
                    if (qi.Count > 0) {
                        PrincipalInfo.IsApplicationAdministrator = true;
                        // The template set is loaded once per poll and shared by every queue row
                        // in that poll.
                        TemplatesFields template = TemplateModal.Modal.GetTemplates(1, true);

                        foreach (ABCalculationsQueue q in qi) {
                            try {
                                // A null count would make the comparison below false and send the
                                // row straight to deletion, so null is treated as 0.
                                if (!q.RetriesCount.HasValue) q.RetriesCount = 0;
                                if (q.RetriesCount < MAX_RETRIES_COUNT) {
                                    // A fresh cache for each row, so items are never reused across
                                    // queue rows.
                                    Dictionary<long, Item> tempCache = new Dictionary<long, Item>();
                                    Item item = ItemCacheHelper.GetItem(q.DocID, ref tempCache);

                                    if (item.Template != null && item.Template.ID > 0) {
                                        List<long> fields = new List<long>();
                                        HashSet<long> templateFields = new HashSet<long>();
                                        // Collects the distinct field IDs that have a non-empty
                                        // formula for this item's template, in relation order. For
                                        // example, relations for fields 7, 7 and 9, where 9 has no
                                        // formula, give [7].
                                        foreach (FieldsRelation fr in template.FieldRelations.Where(fr => fr.TemplateID == item.Template.ID)) {
                                            Field f = template.FieldsDic.ContainsKey(fr.FieldID) ? template.FieldsDic[fr.FieldID] : null;
                                            if (f != null && !String.IsNullOrEmpty(fr.Formula) && !templateFields.Contains(f.FieldID)) {
                                                fields.Add(f.FieldID);
                                                templateFields.Add(f.FieldID);
                                            }
                                        }

                                        // With no formula fields the engine is skipped, but the
                                        // cache refresh and row deletion below still run.
                                        if (fields.Count > 0) {
                                            DelegateWrapper delegateWrapper = new DelegateWrapper {
                                                GetCalculatedValueFromExitPoint = WebModal.Modal.GetCalculatedValueFromExitPoint,
                                                GetCcUsers = WebModal.Modal.GetCcUsers,
                                                GetToUsers = WebModal.Modal.GetToUsers,
                                                GetFullTemplate = WebModal.Modal.GetFullTemplate,
                                                ReplaceBookmarkValues = ItemNumeratorHelper.Instance.ReplaceBookmarkValues,
                                                StripHtml = HtmlHelperAspose.HtmlStripTags,
                                                CreateItemAsAdmin = WebModal.Modal.CreateItemAsAdmin
                                            };

                                            // The engine can return several items, and each one is
                                            // saved.
                                            var calcItems = new CalculatorEngine(delegateWrapper, template, DashboardModal.Modal.GetPrincipal(1, false), DashboardModal.Modal.UseDateTime()).GetCalculatedItems(item, fields, background: true);

                                            foreach (var calcItem in calcItems) {
                                                this.SaveItem(calcItem, template);
                                            }
                                        }
                                    }
                                    // Runs whenever the item loaded, whether or not any
                                    // calculation ran.
                                    WebModal.Modal.UpdateItemJSONCache(item.DocID, 1, background: true);
                                } else {
                                    Log.GetLog().Error("CalculationsService: queue item: " + q.DocID + " exceeded retries count, deleting from DB");
                                }

                                // Reached after success or retry exhaustion. Any exception earlier
                                // in the row skips this, so the row stays queued.
                                db.Delete(q);
                            } catch (Exception ex) {
                                // One failing row is logged and counted, and the loop goes on to
                                // the remaining rows.
                                Log.GetLog().Error("CalculationsService: Error in queue item " + q.DocID + ", retries count: " + q.RetriesCount + ", QueueDate: " + q.QueueDate, ex);
                                q.RetriesCount = q.RetriesCount + 1;
                                db.Save(q);
                            }
                        }
                    }
                } catch (Exception ex) {
                    // Failures reading the queue or templates are logged, and the next timer tick
                    // tries again.
                    Log.GetLog().Error("CalculationsService: Error in getting queue", ex);
                }
            }

            Log.GetLog().Debug("Exiting OnTimerElapsed");
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the timer and hooks its Elapsed handler, then sets the service's name and
        /// capabilities.
        /// </summary>
        private void InitializeComponent() {

            this.timer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();

            this.timer.Enabled = true;

            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_Elapsed);

            // 
            // CalculationsService
            // 
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "SelraNia Calculations Service";
            ((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();

        }
    }

    static class Program {
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {

            try
            {
                // Blocks until the service stops. Exceptions from the constructor or Run are
                // logged rather than rethrown.
                ServiceBase.Run(new CalculationsService());
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in CalculationsService", ex);
            }
        }
    }
}
