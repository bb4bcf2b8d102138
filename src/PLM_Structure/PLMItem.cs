/*
 * Wraps one Aras item and reads or writes its standard and CAD-related properties by name. The
 * ArasItem setter stores an item holding no items as null, so "no item" has a single form. Most
 * getters then return an empty string, true or false instead of touching the item, and setters do
 * nothing without one. CADClassification translates the PLM classification into a CAD category
 * name, and PLMGetProperty returns the display name of reference properties.
 */
using Aras.IOM;
using DXP;
using SCH;
using System;

namespace WelneZo.PLM_Structure
{
    class PLMItem
    {
        private Aras.IOM.Item arasItem;
        /// <summary>
        /// Starts true and is only read and written through PLMWillLocked.
        /// </summary>
        private bool willLocked = true;

        public PLMItem()
        {

        }

        public PLMItem(Item item)
        {
            this.ArasItem = item;
        }

        /// <summary>
        /// The null-guarded getters go through this property, while the others use the arasItem
        /// field directly, which holds the same value.
        /// </summary>
        public Item ArasItem
        {
            get { return arasItem; }
            set
            {
                arasItem = value;
                // For example, an item whose count is 0 is stored as null, and PLMIsNew then
                // reports true.
                if (value != null && value.getItemCount() < 1)
                {
                    arasItem = null;
                }
            }
        }
        public bool PLMWillLocked
        {
            get { return willLocked; }
            set { willLocked = value; }
        }
        public bool PLMIsNew
        {
            get
            {
                if (ArasItem == null)
                {
                    return true;
                }
                return ArasItem.isNew();
            }
        }
        public string PLMItemId
        {
            get
            {
                if (ArasItem == null)
                {
                    return "";
                }
                return ArasItem.getID();
            }
        }
        /// <summary>
        /// This getter and the others that read arasItem directly need an item to be set.
        /// </summary>
        public string PLMType
        {
            get { return arasItem.getType(); }
        }
        public string PLMConfigId
        {
            get
            {
                if (ArasItem == null)
                {
                    return "";
                }

                return ArasItem.getProperty("config_id", "");
            }
        }
        public string PLMState
        {
            get
            {
                if (ArasItem == null)
                {
                    return "";
                }
                return ArasItem.getProperty("state", "");
            }
        }
        public string PLMRevision
        {
            get
            {
                if (ArasItem == null)
                {
                    return "";
                }
                return ArasItem.getProperty("major_rev", "");
            }
        }
        public string PLMItemNumber
        {
            get
            {
                if (ArasItem == null)
                {
                    return "";
                }
                return ArasItem.getProperty("item_number", "");
            }
        }
        public string PLMName
        {
            get
            {
                if (ArasItem == null)
                {
                    return "";
                }
                return ArasItem.getProperty("name", "");
            }
        }
        public string PLMDescription
        {
            get
            {
                if (ArasItem == null)
                {
                    return "";
                }
                return ArasItem.getProperty("description", "");
            }
        }
        /// <summary>
        /// The item counts as locked when locked_by_id has any non-empty value.
        /// </summary>
        public bool PLMIsLocked
        {
            get
            {
                string lockid = arasItem.getProperty("locked_by_id");
                if (string.IsNullOrEmpty(lockid))
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Looks only at "CADFiles" relationships already held in the item and returns true when
        /// there is at least one.
        /// </summary>
        public bool PLMHasUploadedFile
        {
            get
            {
                if (ArasItem == null)
                {
                    return false;
                }
                Item relationships = ArasItem.getRelationships("CADFiles");
                if (relationships.getItemCount() > 0)
                {
                    return true;
                }
                return false;
            }
        }
        public string PLMClassification
        {
            get
            {
                string plm_classification = arasItem.getProperty("classification");
                return plm_classification;
            }
        }
        /// <summary>
        /// Example: "Electronic/Physical" gives "Layout". Both "Electronic/Logical" and "Assembly"
        /// give "Schematic", and any unlisted value, including null, gives an empty string.
        /// </summary>
        public string CADClassification
        {
            get
            {
                string cad_classification;
                switch (PLMClassification)
                {
                    case "Electronic/Design":
                        cad_classification = "Design";
                        break;
                    case "Electronic/Logical":
                        cad_classification = "Schematic";
                        break;
                    case "Electronic/Physical":
                        cad_classification = "Layout";
                        break;
                    case "Electronic/Manufacturing":
                        cad_classification = "Fabrication";
                        break;
                    case "Electronic/Assembly":
                        cad_classification = "Assembly";
                        break;
                    case "Component":
                        cad_classification = "Bare board";
                        break;
                    case "Assembly":
                        cad_classification = "Schematic";
                        break;
                    default:
                        cad_classification = "";
                        break;
                }
                return cad_classification;
            }
        }
        public string PLMBaselineName
        {
            get
            {
                string baseline = arasItem.getProperty("cad_baseline", "");
                return baseline;
            }
            set
            {
                if (arasItem != null)
                {
                    arasItem.setProperty("cad_baseline", value);
                }
            }
        }
        public string PLMBaselineComment
        {
            get
            {
                string baseline_comment = arasItem.getProperty("cad_baseline_comment", "");
                return baseline_comment;
            }
            set
            {
                if (arasItem != null)
                {
                    arasItem.setProperty("cad_baseline_comment", value);
                }
            }
        }
        public string PLMBaselineIndex
        {
            get { return "1"; }
        }
        public string PLMDesign
        {
            get
            {
                string plm_design = arasItem.getProperty("cad_design");
                return plm_design;
            }
            set
            {
                if (arasItem != null)
                {
                    arasItem.setProperty("cad_design", value);
                }
            }
        }
        public string PLMGeneration
        {
            get
            {
                string plm_generation = arasItem.getProperty("generation");
                return plm_generation;
            }
        }
        public string PLMCadPdm
        {
            get
            {
                string cad_pdm = arasItem.getProperty("cad_pdm");
                return cad_pdm;
            }
            set
            {
                if (arasItem != null)
                {
                    arasItem.setProperty("cad_pdm", value);
                }
            }
        }
        public string PLMSourceId
        {
            get
            {
                string source_id = arasItem.getProperty("source_id");
                return source_id;
            }
            set
            {
                if (arasItem != null)
                {
                    arasItem.setProperty("source_id", value);
                }
            }
        }
        public string PLMRelatedId
        {
            get
            {
                string related_id = arasItem.getProperty("related_id");
                return related_id;
            }
            set
            {
                if (arasItem != null)
                {
                    arasItem.setProperty("related_id", value);
                }
            }
        }
        /// <summary>
        /// When the property carries a "type" attribute, its "keyed_name" attribute is returned
        /// instead of the stored value. Otherwise the value is returned, or an empty string if it
        /// is absent.
        /// </summary>
        public string PLMGetProperty(string name)
        {
            string type = arasItem.getPropertyAttribute(name, "type");
            string value = arasItem.getProperty(name, "");
            if (string.IsNullOrEmpty(type))
            {
                return value;
            }
            string keyName = arasItem.getPropertyAttribute(name, "keyed_name");
            return keyName;
        }

        /// <summary>
        /// Convert.ToDateTime parses with the current culture and throws FormatException on
        /// unparsable text.
        /// </summary>
        public DateTime PLMModifiedOn
        {
            get
            {
                string modified_on = arasItem.getProperty("modified_on");
                DateTime datetime = Convert.ToDateTime(modified_on);
                return datetime;
            }
        }
    }
}
