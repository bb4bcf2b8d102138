/*
 * Pairs a schematic component with new Aras "Part" and "BOM Instance" items. It exposes the
 * component's placement, footprint and named parameters as strings and numbers. Parameter reads
 * and writes go through a name-keyed cache, filled on first use by iterating the component's
 * first-level parameter objects. Names with no parameter fall back to built-in placement values.
 * Footprints are found the same way by iterating implementation objects, without caching, and the
 * status flags and property rows are plain data for callers to fill.
 */
using DXP;
using SCH;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneZo.PLM_Structure
{
    class ComponentPart : PLMItem
    {
        /// <summary>
        /// Null until the first ECAD_GetParam or ECAD_SetParam. After that only ECAD_SetParam
        /// updates it, so parameters added to the component by other means are not seen.
        /// </summary>
        System.Collections.Generic.Dictionary<string, ISch_Parameter> paramsDic;//cached params

        public List<PropsData> propsDataList = new List<PropsData>();

        /// <summary>
        /// Both PLM items are created with the "add" action; the part goes into the inherited
        /// ArasItem.
        /// </summary>
        public ComponentPart(ISch_Component comp)
        {
            this.schComponent = comp;
            base.ArasItem = Utils.InnovatorInst.newItem("Part", "add");
            this.PLM_BOMInstanceItem = new PLMItem(Utils.InnovatorInst.newItem("BOM Instance", "add"));
        }
        /// <summary>
        /// This and the four flags below are plain settable values that start false.
        /// </summary>
        public bool ExistInPLM
        {
            get;
            set;
        }
        public bool UnassignedToPLM
        {
            get;
            set;
        }
        public bool ConnectedToPLMAsm
        {
            get;
            set;
        }
        public bool HasSamePLMProperties
        {
            get;
            set;
        }
        public bool UnreleasedInVault
        {
            get;
            set;
        }

        public PLMItem PLM_BOMInstanceItem
        {
            get;
            set;
        }

        private ISch_Component schComponent;
        public ISch_Component ECAD_Component
        {
            get { return schComponent; }
        }
        /// <summary>
        /// A missing name gets a new parameter on the component, which is named and cached before
        /// its text is set; an existing parameter just has its text replaced.
        /// </summary>
        public void ECAD_SetParam(string paramName, string value)
        {
            if (paramsDic == null)
            {
                paramsDic = GetAllParameters();
            }
            //if param not exists
            if (!paramsDic.ContainsKey(paramName))
            {
                ISch_Parameter newSchParam = ISch_ComponentHelper.AddSchParameter(schComponent);
                newSchParam.SetState_Name(paramName);
                paramsDic.Add(paramName, newSchParam);
            }
            paramsDic[paramName].SetState_Text(value);
        }
        /// <summary>
        /// A cached parameter always wins over the built-in fallbacks below. Example: with no
        /// parameter named "Rotation" and the component turned a quarter-turn of 90, the result is
        /// "90". An unknown name with no parameter gives an empty string.
        /// </summary>
        public string ECAD_GetParam(string paramName)
        {
            if (paramsDic == null)
            {
                paramsDic = GetAllParameters();
            }
            if (paramsDic.ContainsKey(paramName))
            {
                ISch_Parameter param = paramsDic[paramName];
                string value = param.GetState_Text();
                return value;
            }
            else
            {
                string value = "";

                switch (paramName)
                {
                    case "Footprint":
                        value = ECAD_Footprint;
                        break;
                    case "Layer":
                        value = ECAD_Layer;
                        break;
                    case "Rotation":
                        value = ECAD_Rotation.ToString();
                        break;
                    // bool.ToString gives "True" or "False".
                    case "Mirror":
                        value = ECAD_Mirror.ToString();
                        break;
                    case "X":
                        value = ECAD_X.ToString();
                        break;
                    case "Y":
                        value = ECAD_Y.ToString();
                        break;
                }
                return value;
            }
        }

        /// <summary>
        /// Walks only first-level children filtered to parameters, checking the object id again for
        /// each. Parameters with empty names are skipped, and for repeated names the first one
        /// found is kept. The iterator is destroyed after the walk.
        /// </summary>
        private Dictionary<string, ISch_Parameter> GetAllParameters()
        {
            ISch_BasicContainerHelper.GetState_SchBasicContainer(schComponent);
            Dictionary<string, ISch_Parameter> dictParams = new Dictionary<string, ISch_Parameter>();
            TObjectSet objSet = new TObjectSet();
            objSet.Add(TObjectId.eParameter);		// Parameter object.
            ISch_Iterator schIter = ISch_BasicContainerHelper.SchIterator_Create(schComponent);
            ISch_IteratorHelper.SetState_IterationDepth(schIter, TIterationDepth.eIterateFirstLevel);
            ISch_IteratorHelper.AddFilter_ObjectSet(schIter, objSet);
            ISch_BasicContainer param = ISch_IteratorHelper.FirstSchObject(schIter);
            while (param != null)
            {
                if (ISch_BasicContainerHelper.GetState_ObjectId(param) == TObjectId.eParameter)
                {
                    ISch_Parameter schParam = (ISch_Parameter)param;
                    string paramName = schParam.GetState_Name();
                    if (!string.IsNullOrEmpty(paramName))
                    {
                        if (!dictParams.Keys.Contains(paramName))
                        {
                            dictParams.Add(paramName, schParam);
                        }
                    }
                }
                param = ISch_IteratorHelper.NextSchObject(schIter);
            }
            ISch_BasicContainerHelper.SchIterator_Destroy(schComponent, ref schIter);
            return dictParams;
        }
        public string ECAD_RefDes
        {
            get
            {
                string refDes = schComponent.FullPartDesignator(0);
                return refDes;
            }
        }
        /// <summary>
        /// Reads the "PLM_component_part_number" parameter and returns the designator instead when
        /// it is missing or empty. Setting creates the parameter if needed.
        /// </summary>
        public string ECAD_RelPartNumber
        {
            get
            {
                string value = ECAD_GetParam("PLM_component_part_number");
                if (string.IsNullOrEmpty(value))
                {
                    value = ECAD_RefDes;
                }
                return value;
            }
            set
            {
                ECAD_SetParam("PLM_component_part_number", value);
            }
        }
        /// <summary>
        /// Returns the model name of the first implementation that is a "PCBLIB" model and marked
        /// current, or an empty string if there is none. The implementation list is rebuilt on
        /// every read.
        /// </summary>
        public string ECAD_Footprint
        {
            get
            {
                string footprint = "";
                IList<ISch_Implementation> implementationList = GetAllImplementations(schComponent);
                foreach (ISch_Implementation implement in implementationList)
                {
                    if (implement.GetState_ModelType() == "PCBLIB")
                    {
                        if (implement.GetState_IsCurrent())
                        {
                            footprint = implement.GetState_ModelName();
                            break;
                        }
                    }
                }
                return footprint;
            }
        }
        public string ECAD_Layer
        {
            get
            {
                string comp_layer = "Layer";
                return comp_layer;
            }
        }
        /// <summary>
        /// Maps the quarter-turn orientation to degrees; any other enum value leaves 0.
        /// </summary>
        public double ECAD_Rotation
        {
            get
            {
                double comp_rotation = 0;
                TRotationBy90 rotate = ISch_ComponentHelper.GetState_Orientation(this.schComponent);
                switch (rotate)
                {
                    case TRotationBy90.eRotate0:
                        comp_rotation = 0.0;
                        break;
                    case TRotationBy90.eRotate90:
                        comp_rotation = 90.0;
                        break;
                    case TRotationBy90.eRotate180:
                        comp_rotation = 180.0;
                        break;
                    case TRotationBy90.eRotate270:
                        comp_rotation = 270.0;
                        break;
                }
                return comp_rotation;
            }
        }
        public bool ECAD_Mirror
        {
            get
            {
                bool value = schComponent.GetState_IsMirrored();
                return value;
            }
        }
        /// <summary>
        /// X and Y each fetch the component's location separately on every read.
        /// </summary>
        public double ECAD_X
        {
            get
            {
                double comp_x = 0;
                DXP.Point p = ISch_GraphicalObjectHelper.GetState_Location(schComponent);
                comp_x = p.X;
                return comp_x;
            }
        }
        public double ECAD_Y
        {
            get
            {
                double comp_y = 0;
                DXP.Point p = ISch_GraphicalObjectHelper.GetState_Location(schComponent);
                comp_y = p.Y;
                return comp_y;
            }
        }
        public double ECAD_Z
        {
            get
            {
                double comp_z = 0;
                ISch_GraphicalObjectHelper.GetState_Location(schComponent);
                return comp_z;
            }
        }
        public string ECAD_ItemId
        {
            get
            {
                string designItemId = schComponent.GetState_DesignItemId();
                return designItemId;
            }
        }
        public string ECAD_UniqId
        {
            get
            {
                string designUniqId = this.schComponent.GetState_UniqueId();
                return designUniqId;
            }
        }
        /// <summary>
        /// Backed by the "PLM_bom" parameter, which is created on the first set.
        /// </summary>
        public string ECAD_PLM_BOM
        {
            get
            {
                string value = ECAD_GetParam("PLM_bom");
                return value;
            }
            set
            {
                ECAD_SetParam("PLM_bom", value);
            }
        }
        public PLMItem PLM_PartBOMItem
        {
            get;
            set;
        }
        /// <summary>
        /// Like GetAllParameters, this destroys its iterator once done.
        /// </summary>
        private IList<ISch_Implementation> GetAllImplementations(ISch_Component argSchComponent)
        {
            IList<ISch_Implementation> implementations = new List<ISch_Implementation>();

            TObjectSet objSet = new TObjectSet();
            objSet.Add(TObjectId.eImplementation);
            ISch_Iterator schIter = ISch_BasicContainerHelper.SchIterator_Create(argSchComponent);
            schIter.SetState_IterationDepth(TIterationDepth.eIterateFirstLevel);
            ISch_IteratorHelper.AddFilter_ObjectSet(schIter, objSet);
            ISch_BasicContainer impl = ISch_IteratorHelper.FirstSchObject(schIter);
            while (impl != null)
            {
                if (ISch_BasicContainerHelper.GetState_ObjectId(impl) == TObjectId.eImplementation)
                {
                    implementations.Add(impl as ISch_Implementation);
                }
                impl = ISch_IteratorHelper.NextSchObject(schIter);
            }
            ISch_BasicContainerHelper.SchIterator_Destroy(argSchComponent, ref schIter);
            return implementations;
        }

        /// <summary>
        /// Holds a property name with two CAD-side values and one PLM-side value, all as strings.
        /// </summary>
        public class PropsData
        {
            public string propName;
            public string cadValue;
            public string plmValue;
            public string cadValue2;
        }
    }
}
