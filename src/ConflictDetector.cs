/*
 * Checks an AML item into the Aras server through the IOME check-in manager and waits briefly for
 * the outcome. CheckIn loads the AML into an item, builds a fresh manager, runs an item-not-locked
 * conflict check whose findings are only shown in a message box, then starts an asynchronous
 * versioned check-in. Handlers attached to the current manager append to a shared static log, and
 * the completion handler sets the static flag that CheckIn polls. All state is static, so only the
 * latest manager's events reach the log and flag.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using Aras.IOM;
using Aras.IOME.ConflictDetection;

namespace WelneZo
{
    class ConflictDetector
    {
        static IomFactory factory;
        /// <summary>
        /// Holds the latest manager so the next call can detach this one's handlers before
        /// replacing it.
        /// </summary>
        static Aras.IOME.CheckinManager checkin;
        /// <summary>
        /// Shared by every handler; CheckIn clears it just before the asynchronous check-in starts,
        /// so earlier runs leave nothing in it.
        /// </summary>
        static StringBuilder log = new StringBuilder();
        /// <summary>
        /// Set only by the completion handler, and only for an uncancelled, error-free check-in;
        /// CheckIn resets it before each start.
        /// </summary>
        static bool checkInFinished = false;

        /// <summary>
        /// check in aml to remote server
        /// </summary>
        public static bool CheckIn(string aml)
        {
            // The AML is loaded into a new item from the shared Innovator instance, and the
            // manager checks in that item.
            Item item = WelneZo.Utils.InnovatorInst.newItem();
            item.loadAML(aml);
            factory = new IomFactory();
            // A check-in left running by an earlier call keeps raising events; its handlers come
            // off so they no longer write into this call's log and finished flag.
            if (checkin != null) RemoveHandlersOnCheckinEvents();
            checkin = factory.CreateCheckinManager(item);
            AddHandlersOnCheckinEvents();

            //Conflict detector
            ConflictDetectionRuleFactory ruleFactory = checkin.GetConflictDetectionRuleFactory();
            ArrayList ruleList = new ArrayList();
            ruleList.Add(ruleFactory.ItemNotLocked);
            // Only the item-not-locked rule runs. Its results are displayed, and the check-in that
            // follows goes ahead whatever they report.
            ArrayList results = checkin.CheckForConflicts(ruleList);
            ProcessConflictDetectionResults(results);
            ////////////End of conflict detecting//////////////

            //checkin asynchronously
            checkInFinished = false;
            // Clearing happens before CheckinAsync, so an event raised right after the start
            // cannot be wiped by a later clear.
            log.Clear();
            // The wait below is bounded at 50 rounds of 10 ms, about half a second; a check-in
            // that takes longer is left running and this method returns false.
            checkin.CheckinAsync(Aras.IOME.CheckinOptions.Version);
            for (int i = 0; i < 50; i++)
            {
                if (checkInFinished) break;
                System.Threading.Thread.Sleep(10);
            }

            // True only when the check-in completed without error within the wait.
            return checkInFinished;
        }

        /// <summary>
        /// Builds one text block with three lines per result (rule name, XPath, message), each
        /// ending in a tab and newline, and shows it in a message box. With no results an empty box
        /// is still shown. Any element that is not a ConflictDetectionResult makes the foreach cast
        /// throw InvalidCastException.
        /// </summary>
        private static void ProcessConflictDetectionResults(ArrayList results)
        {
            string details = "";
            foreach (Aras.IOME.ConflictDetection.ConflictDetectionResult result in results)
            {
                details += result.RuleName + "\t\n";
                details += result.XPath + "\t\n";
                details += result.Message + "\t\n";
            }
            MessageBox.Show(details);
        }

        /// <summary>
        /// CheckIn calls this right after creating the manager and before any work starts, so the
        /// manager has its handlers attached before it raises any events.
        /// </summary>
        private static void AddHandlersOnCheckinEvents()
        {
            //CheckinCompleted
            checkin.CheckinCompleted += new Aras.IOME.CheckinCompletedEventHandler(CheckinCompletedHandler);
            checkin.CheckinProgressChanged += new Aras.IOME.CheckinProgressChangedEventHandler(CheckinProgressChangedHandler);
            checkin.UploadFileCompleted += new Aras.IOME.UploadFileCompletedEventHandler(UploadFileCompletedHandler);
            checkin.UploadFilesCompleted += new Aras.IOME.UploadFilesCompletedEventHandler(UploadFilesCompletedHandler);
            checkin.UploadFilesProgressChanged += new Aras.IOME.UploadFilesProgressChangedHandler(UploadFilesProgressChangedHandler);

        }

        /// <summary>
        /// New delegate instances still detach the handlers, because C# delegate equality compares
        /// target and method.
        /// </summary>
        private static void RemoveHandlersOnCheckinEvents()
        {
            checkin.CheckinCompleted -= new Aras.IOME.CheckinCompletedEventHandler(CheckinCompletedHandler);
            checkin.CheckinProgressChanged -= new Aras.IOME.CheckinProgressChangedEventHandler(CheckinProgressChangedHandler);
            checkin.UploadFileCompleted -= new Aras.IOME.UploadFileCompletedEventHandler(UploadFileCompletedHandler);
            checkin.UploadFilesCompleted -= new Aras.IOME.UploadFilesCompletedEventHandler(UploadFilesCompletedHandler);
            checkin.UploadFilesProgressChanged -= new Aras.IOME.UploadFilesProgressChangedHandler(UploadFilesProgressChangedHandler);
        }

        /// <remarks>
        /// CheckIn complete
        /// </remarks>
        private static void CheckinCompletedHandler(object sender, Aras.IOME.CheckinCompletedEventArgs e)
        {
            // Cancellation is checked first; an error is reported only for an uncancelled run, and
            // the flag is set only when there is neither.
            log.AppendLine("CheckinCompletedHandler");
            string details = " ";
            details += "Cancelled: " + e.Cancelled + "\t\n";
            if (e.Cancelled == false)
            {
                if (e.Error != null)
                {
                    details += "Error message: " + e.Error.Message + "\t\n";
                }
                else
                {
                    details += "Result item: " + e.Result.ToString() + "\t\n";
                    checkInFinished = true;
                }
            }
            else
            {
                details += "Checkin operation was cancelled!";
            }
            log.AppendLine(DateTime.Now.ToShortTimeString() + details);
            // The log is shown with this handler's details line.
            MessageBox.Show(log.ToString());

        }
        /// <summary>
        /// Logs two lines per event: the handler name, then the short time with the percentage
        /// appended directly.
        /// </summary>
        private static void CheckinProgressChangedHandler(object sender, Aras.IOME.CheckinProgressChangedEventArgs e)
        {
            log.AppendLine("CheckinProgressChangedHandler");
            String details = e.ProgressPercentage.ToString();
            log.AppendLine(DateTime.Now.ToShortTimeString() + details);
        }

        /// <summary>
        /// Cancellation takes precedence over an error; the file is named by the string form of
        /// e.UserState.
        /// </summary>
        private static void UploadFileCompletedHandler(object sender, Aras.IOME.UploadFileCompletedEventArgs e)
        {
            log.AppendLine("UploadFileCompletedHandler");
            string details = " :";
            if (e.Cancelled)
            {
                details += "File " + e.UserState + " upload cancelled; \t\n";
            }
            else if (e.Error != null)
            {
                details += "File " + e.UserState + " upload complete with error:\t\n " + e.Error.Message + "\t\n";
            }
            else
            {
                details += "File " + e.UserState + " upload completed; \t\n";
            }

            log.AppendLine(DateTime.Now.ToShortTimeString() + details);
        }

        private static void UploadFilesCompletedHandler(object sender, Aras.IOME.UploadFilesCompletedEventArgs e)
        {
            log.AppendLine("UploadFilesCompletedHandler");
            string details = " :";
            if (e.Cancelled == false)
            {
                if (e.Error == null)
                {
                    details += "Files were aploaded successfully. \t\n";
                }
                else
                {
                    details += "Files were aploaded with error: \t\n " + e.Error.Message + "\t\n";
                }
            }
            else
            {
                details += "Uploading files was cancelled. \t\n";
            }
            log.AppendLine(DateTime.Now.ToShortTimeString() + details);
        }

        private static void UploadFilesProgressChangedHandler(object sender, Aras.IOME.UploadFilesProgressChangedEventArgs e)
        {
            log.AppendLine("UploadFilesProgressChangedHandler");
            String details = e.ProgressPercentage.ToString();
            log.AppendLine(DateTime.Now.ToShortTimeString() + details);
        }

       
    }
}
