// Stand-in for the PLM client library, namespaces Aras.IOME and Aras.IOME.ConflictDetection: the check-in
// manager uploads the file of each new File item into the server's vault, then applies the item, raising
// its progress and completion events as it goes.
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.IOME.ConflictDetection;

namespace Aras.IOME
{
    public enum CheckinOptions { Version = 4 }

    public class CheckinCompletedEventArgs : AsyncCompletedEventArgs
    {
        public CheckinCompletedEventArgs(Item result, Exception error) : base(error, false, null) { Result = result; }
        public Item Result { get; private set; }
    }

    public class CheckinProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public CheckinProgressChangedEventArgs(int percentage) : base(percentage, null) { }
    }

    public class UploadFileCompletedEventArgs : AsyncCompletedEventArgs
    {
        public UploadFileCompletedEventArgs(string fileName, Exception error) : base(error, false, fileName) { }
    }

    public class UploadFilesCompletedEventArgs : AsyncCompletedEventArgs
    {
        public UploadFilesCompletedEventArgs(Exception error) : base(error, false, null) { }
    }

    public class UploadFilesProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public UploadFilesProgressChangedEventArgs(int percentage) : base(percentage, null) { }
    }

    public delegate void CheckinCompletedEventHandler(object sender, CheckinCompletedEventArgs e);
    public delegate void CheckinProgressChangedEventHandler(object sender, CheckinProgressChangedEventArgs e);
    public delegate void UploadFileCompletedEventHandler(object sender, UploadFileCompletedEventArgs e);
    public delegate void UploadFilesCompletedEventHandler(object sender, UploadFilesCompletedEventArgs e);
    public delegate void UploadFilesProgressChangedHandler(object sender, UploadFilesProgressChangedEventArgs e);

    public class CheckinManager
    {
        private readonly Innovator innovator;
        private readonly Item item;

        internal CheckinManager(Innovator innovator, Item item)
        {
            this.innovator = innovator;
            this.item = item;
        }

        public event CheckinCompletedEventHandler CheckinCompleted;
        public event CheckinProgressChangedEventHandler CheckinProgressChanged;
        public event UploadFileCompletedEventHandler UploadFileCompleted;
        public event UploadFilesCompletedEventHandler UploadFilesCompleted;
        public event UploadFilesProgressChangedHandler UploadFilesProgressChanged;

        public ConflictDetectionRuleFactory GetConflictDetectionRuleFactory()
        {
            return new ConflictDetectionRuleFactory();
        }

        public ArrayList CheckForConflicts(ArrayList rules)
        {
            ArrayList results = new ArrayList();
            foreach (ConflictDetectionRule rule in rules)
            {
                ConflictDetectionResult result = rule.Check(innovator, item);
                if (result != null) results.Add(result);
            }
            return results;
        }

        /// <summary>Runs to its end before it returns; the events are raised on the calling thread.</summary>
        public void CheckinAsync(CheckinOptions options)
        {
            XmlElement[] files = item.node.SelectNodes(".//Item[@type='File'][@action='add']").OfType<XmlElement>().ToArray();
            Exception uploadError = null;
            for (int i = 0; i < files.Length; i++)
            {
                string path = files[i].SelectSingleNode("actual_filename").InnerText;
                string fileName = System.IO.Path.GetFileName(path);
                Exception error = null;
                try
                {
                    innovator.Connection.Upload(files[i].GetAttribute("id"), fileName, path);
                }
                catch (Exception e)
                {
                    error = uploadError = e;
                }
                if (UploadFileCompleted != null) UploadFileCompleted(this, new UploadFileCompletedEventArgs(fileName, error));
                if (UploadFilesProgressChanged != null) UploadFilesProgressChanged(this, new UploadFilesProgressChangedEventArgs(100 * (i + 1) / files.Length));
            }
            if (UploadFilesCompleted != null) UploadFilesCompleted(this, new UploadFilesCompletedEventArgs(uploadError));
            if (CheckinProgressChanged != null) CheckinProgressChanged(this, new CheckinProgressChangedEventArgs(50));
            Item result = null;
            Exception checkinError = uploadError;
            if (checkinError == null)
            {
                result = item.apply();
                if (result.isError()) checkinError = new Exception(result.getErrorString());
            }
            if (CheckinProgressChanged != null) CheckinProgressChanged(this, new CheckinProgressChangedEventArgs(100));
            if (CheckinCompleted != null) CheckinCompleted(this, new CheckinCompletedEventArgs(result, checkinError));
        }
    }
}

namespace Aras.IOME.ConflictDetection
{
    public abstract class ConflictDetectionRule
    {
        internal abstract ConflictDetectionResult Check(Innovator innovator, Item item);
    }

    public class ConflictDetectionRuleFactory
    {
        public ConflictDetectionRule ItemNotLocked { get { return new ItemNotLockedRule(); } }
    }

    public class ConflictDetectionResult
    {
        public string RuleName { get; internal set; }
        public string XPath { get; internal set; }
        public string Message { get; internal set; }
    }

    /// <summary>Reports the item when the server has it locked by another user.</summary>
    internal class ItemNotLockedRule : ConflictDetectionRule
    {
        internal override ConflictDetectionResult Check(Innovator innovator, Item item)
        {
            Item stored = innovator.getItemById(item.getType(), item.getID());
            string lockedBy = stored == null ? "" : stored.getProperty("locked_by_id", "");
            if (lockedBy == "" || lockedBy == innovator.getUserID()) return null;
            return new ConflictDetectionResult
            {
                RuleName = "ItemNotLocked",
                XPath = "//Item[@id='" + item.getID() + "']",
                Message = "The item is locked by another user."
            };
        }
    }
}
