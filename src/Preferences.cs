/*
 * Reads connector settings from the Aras Innovator preference store. Each settings class sends one
 * AML get for a Preference item with a fixed identity_id, its AC_Preferences relationship and the
 * related AC_Settings item, plus one kind of child relationship, and turns the result into
 * lookups. Each class keeps one lazily made instance behind a private constructor.
 * GeneralSettings, PLMPartMetadataSettings and PLMLifecycleMapSettings query again on every Load
 * and refresh that shared instance in place, while PLMFileClassificationSettings queries only on
 * its first Load.
 */
namespace WelneZo
{
    using System;
    using System.Text;

    /// <summary>
    /// Each getter calls Load, so for three of the four kinds every call sends a new query to the
    /// server.
    /// </summary>
    internal class Preferences
    {
        public static GeneralSettings GetGeneralSettings()
        {
            return GeneralSettings.Load();
        }

        public static PLMLifecycleMapSettings GetPLMLifecycleMapSettings()
        {
            return PLMLifecycleMapSettings.Load();
        }

        public static PLMPartMetadataSettings GetPLMPartMetadataSettings()
        {
            return PLMPartMetadataSettings.Load();
        }

        public static PLMFileClassificationSettings GetPLMFileClassificationSettings()
        {
            return PLMFileClassificationSettings.Load();
        }
    }

    /// <summary>
    /// Exposes on/off flags stored as properties of the AC_Settings item.
    /// </summary>
    internal class GeneralSettings
    {
        private Aras.IOM.Item settings;

        private static GeneralSettings instance = null;

        /// <summary>
        /// The instance is made once, but the query runs on every call and replaces the held item
        /// only when an AC_Settings item comes back.
        /// </summary>
        public static GeneralSettings Load()
        {
            if(instance == null)
            {
                instance = new GeneralSettings();
            }

            StringBuilder request = new StringBuilder();
            request.AppendFormat(@"<AML>
                  <Item type=""Preference"" action=""get"">
                    <identity_id>{0}</identity_id>
                    <Relationships>
                      <Item type=""AC_Preferences"" action=""get"">
                        <related_id>
                          <Item type=""AC_Settings"" action=""get"">
                          </Item>
                        </related_id>
                      </Item>
                    </Relationships>
                  </Item>
                </AML>", "A73B655731924CD0B027E4F4D5FCC0A9");

            string requestText = request.ToString();
            Aras.IOM.Item preferenceQueryResponse = Utils.InnovatorInst.applyAML(requestText);
            // The response is checked with Utils.IsErrorItem before any item is read from it.
            Utils.IsErrorItem(preferenceQueryResponse, true);

            Aras.IOM.Item acSettingsItems = preferenceQueryResponse.getItemsByXPath(@"//Item[@type='AC_Settings']");
            // When no AC_Settings item is returned, the previously held item, or the empty one
            // from the constructor, stays in use.
            if(acSettingsItems.getItemCount() > 0)
            {
                instance.settings = acSettingsItems.getItemByIndex(0);
            }

            return instance;
        }

        /// <summary>
        /// Starts from a new AC_Settings item with no properties set, so every flag reads false
        /// until a query finds stored settings.
        /// </summary>
        private GeneralSettings()
        {
            settings = Utils.InnovatorInst.newItem("AC_Settings");
        }

        /// <summary>
        /// Each flag is true only when its property is exactly "1". A missing property reads as the
        /// default "" and gives false, as does any other value.
        /// </summary>
        public bool IsAutoCreateMissingPLMBOMParts() 
        {
            bool result = settings.getProperty("ac_autocreatemissingplmbomparts", "") == "1";
            return result;
        }

        public bool IsInitiatePLMNPRProcessForMissingPLMBOMParts() 
        {
            bool result = settings.getProperty("ac_initplmprocformissplmbomparts", "") == "1";
            return result;
        }

        public bool IsIncludeECADSoftwareComponentsInPLMBOM() 
        {
            bool result = settings.getProperty("ac_includeecadsoftcompinplmbom", "") == "1";
            return result;
        }
        
        public bool IsSetECADDesignLifecycleStateToPLMState() 
        {
            bool result = settings.getProperty("ac_setecaddesstatetoplmstate", "") == "1";
            return result;
        }
        
        public bool IsSetECADDesignRevisionToPLMRevision() 
        {
            bool result = settings.getProperty("ac_setecaddesignrevtoplmrev", "") == "1";
            return result;
        }
    }

    /// <summary>
    /// Pairs a PLM part property with an ECAD tool and component property, plus a BOM check flag
    /// that is true when stored as "1".
    /// </summary>
    internal class PLMPartMetadata
    {
        public string PLMPartProperty;
        public string ECADTool;
        public string ECADComponentProperty;
        public bool BOMCheck;
    }

    /// <summary>
    /// The settings are keyed by PLM part property name, one entry per property: the row
    /// configured first for a property, whichever ECAD tool it names.
    /// </summary>
    internal class PLMPartMetadataSettings
    {
        private System.Collections.Generic.Dictionary<string, PLMPartMetadata> settings;

        private static PLMPartMetadataSettings instance = null;

        private PLMPartMetadataSettings()
        {
            settings = new System.Collections.Generic.Dictionary<string, PLMPartMetadata>();
        }
        
        /// <summary>
        /// Every call queries again and rebuilds the shared dictionary in place. Entries are new
        /// objects each time, so a PLMPartMetadata obtained before a reload is not updated by it.
        /// </summary>
        public static PLMPartMetadataSettings Load()
        {
            if(instance == null)
            {
                instance = new PLMPartMetadataSettings();
            }
            
            StringBuilder request = new StringBuilder();
            request.AppendFormat(@"<AML>
                  <Item type=""Preference"" action=""get"">
                    <identity_id>{0}</identity_id>
                    <Relationships>
                      <Item type=""AC_Preferences"" action=""get"">
                        <related_id>
                          <Item type=""AC_Settings"" action=""get"">
                            <Relationships>
                              <Item type=""AC_PLMPartMetadataSettings"" action=""get""></Item>
                            </Relationships>
                          </Item>
                        </related_id>
                      </Item>
                    </Relationships>
                  </Item>
                </AML>", "A73B655731924CD0B027E4F4D5FCC0A9");

            string requestText = request.ToString();
            Aras.IOM.Item preferenceQueryResponse = Utils.InnovatorInst.applyAML(requestText);
            Utils.IsErrorItem(preferenceQueryResponse, true);

            // Collects the AC_PLMPartMetadataSettings rows below the response's relationships, one
            // PLMPartMetadata per row.
            Aras.IOM.Item plmPartMetadataSettings = preferenceQueryResponse.getItemsByXPath(@"Relationships//Item[@type='AC_PLMPartMetadataSettings']");
            
            // Clear out the cached settings
            instance.settings.Clear();
            
            // Fill the instance with current values
            for(int i = 0; i < plmPartMetadataSettings.getItemCount(); i++)
            {
                PLMPartMetadata entry = new PLMPartMetadata();
                
                Aras.IOM.Item item = plmPartMetadataSettings.getItemByIndex(i);

                entry.PLMPartProperty = item.getProperty("ac_plm_part_property", "");
                entry.ECADTool = item.getProperty("ac_ecad_tool", "");
                entry.ECADComponentProperty = item.getProperty("ac_ecad_component_property", "");
                entry.BOMCheck = item.getProperty("ac_bom_check", "") == "1";
                
                // A repeated property name, such as one configured for a second ECAD tool, is
                // skipped.
                if (!instance.settings.ContainsKey(entry.PLMPartProperty))
                {
                    instance.settings.Add(
                        entry.PLMPartProperty,
                        entry
                    );
                }
            }

            return instance;
        }

        /// <summary>
        /// Returns null for a property with no configured row, so callers must check before use.
        /// </summary>
        public PLMPartMetadata GetDataForPartProperty(string partPropertyName)
        {
            if(settings.ContainsKey(partPropertyName))
            {
                return settings[partPropertyName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a copy of the keys, so changing the list does not touch the settings.
        /// </summary>
        public System.Collections.Generic.List<string> GetPartPropertyList()
        {
            return new System.Collections.Generic.List<string>(settings.Keys);
        }
    }

    /// <summary>
    /// Maps PLM lifecycle states to local state names, one entry per ac_plm_state.
    /// </summary>
    internal class PLMLifecycleMapSettings
    {
        private System.Collections.Generic.Dictionary<string, string> matching;

        private static PLMLifecycleMapSettings instance = null;

        private PLMLifecycleMapSettings()
        {
            matching = new System.Collections.Generic.Dictionary<string, string>();
        }

        public static PLMLifecycleMapSettings Load()
        {
            if(instance == null)
            {
                instance = new PLMLifecycleMapSettings();
            }
            
            StringBuilder request = new StringBuilder();
            request.AppendFormat(@"<AML>
                  <Item type=""Preference"" action=""get"">
                    <identity_id>{0}</identity_id>
                    <Relationships>
                      <Item type=""AC_Preferences"" action=""get"">
                        <related_id>
                          <Item type=""AC_Settings"" action=""get"">
                            <Relationships>
                              <Item type=""AC_PLMLifecycleMapSettings"" action=""get""></Item>
                            </Relationships>
                          </Item>
                        </related_id>
                      </Item>
                    </Relationships>
                  </Item>
                </AML>", "A73B655731924CD0B027E4F4D5FCC0A9");

            string requestText = request.ToString();
            Aras.IOM.Item preferenceQueryResponse = Utils.InnovatorInst.applyAML(requestText);
            Utils.IsErrorItem(preferenceQueryResponse, true);

            Aras.IOM.Item plmMatchingList = preferenceQueryResponse.getItemsByXPath(@"Relationships//Item[@type='AC_PLMLifecycleMapSettings']");
            
            instance.matching.Clear();

            for(int i = 0; i < plmMatchingList.getItemCount(); i++)
            {
                Aras.IOM.Item item = plmMatchingList.getItemByIndex(i);
                
                string plmState = item.getProperty("ac_plm_state", "");
                string localState = item.getProperty("ac_local_state", "");
                
                // PLM states must be unique, since Dictionary.Add throws ArgumentException on a
                // repeated key. The map was cleared first, so a load stopped that way keeps only
                // the rows added before it.
                instance.matching.Add(plmState, localState);
            }


            return instance;
        }


        /// <summary>
        /// The indexer throws KeyNotFoundException for a state with no mapping; there is no
        /// fallback value.
        /// </summary>
        public string GetMatching(string plmState)
        {
            return matching[ plmState ];
        }
    }

    /// <summary>
    /// Maps file extensions to PLM classifications, with an optional "*" entry used as the default.
    /// </summary>
    internal class PLMFileClassificationSettings
    {
        private static PLMFileClassificationSettings instance = null;
        private System.Collections.Generic.Dictionary<string, string> extensionToClassification = new System.Collections.Generic.Dictionary<string, string>();
        
        /// <summary>
        /// extension must not be null, since Replace is called on it first.
        /// </summary>
        public string GetClassification(string extension) {
            // Matching ignores dots and case, so ".PcbDoc" and "pcbdoc" give the same key, as the
            // stored keys are kept without dots and lowercased too.
            extension = extension.Replace(".", "").ToLower();
            
            string result = "";
            if(extensionToClassification.ContainsKey(extension)) {
                result = extensionToClassification[extension];
            }
            
            // An unknown extension, or one mapped to an empty classification, falls back to "*".
            // For example, with only "pcbdoc" and "*" configured, ".SchDoc" gets the "*"
            // classification. The result is empty when neither key is present.
            if(String.IsNullOrEmpty(result) && extensionToClassification.ContainsKey("*")) {
                result = extensionToClassification["*"];
            }
            
            return result;
        }


        /// <summary>
        /// Unlike the other settings, the query runs only on the first call. Later calls return the
        /// same instance, so preference changes made afterwards are not seen by it.
        /// </summary>
        public static PLMFileClassificationSettings Load()
        {
            if(instance == null)
            {
                instance = new PLMFileClassificationSettings();
            }
            else
            {
                return instance;
            }

            StringBuilder request = new StringBuilder();
            request.AppendFormat(@"<AML>
                  <Item type=""Preference"" action=""get"">
                    <identity_id>{0}</identity_id>
                    <Relationships>
                      <Item type=""AC_Preferences"" action=""get"">
                        <related_id>
                          <Item type=""AC_Settings"" action=""get"">
                            <Relationships>
                              <Item type=""AC_PLMFileClassSettings"" action=""get""></Item>
                            </Relationships>
                          </Item>
                        </related_id>
                      </Item>
                    </Relationships>
                  </Item>
                </AML>", "A73B655731924CD0B027E4F4D5FCC0A9");

            string requestText = request.ToString();
            Aras.IOM.Item preferenceQueryResponse = Utils.InnovatorInst.applyAML(requestText);
            Utils.IsErrorItem(preferenceQueryResponse, true);

            Aras.IOM.Item plmExtensionClassification = preferenceQueryResponse.getItemsByXPath(@"Relationships//Item[@type='AC_PLMFileClassSettings']");

            for(int i = 0; i < plmExtensionClassification.getItemCount(); i++)
            {
                Aras.IOM.Item item = plmExtensionClassification.getItemByIndex(i);

                string extension = item.getProperty("ac_extension", "");
                string classification = item.getProperty("ac_classification", "");
                
                // A repeated extension, after dropping dots and lowercasing, is skipped, so the
                // first classification configured for it wins.
                string key = extension.Replace(".", "").ToLower();
                if (!instance.extensionToClassification.ContainsKey(key))
                {
                    instance.extensionToClassification.Add(key, classification);
                }
            }

            return instance;
        }
    }
}
