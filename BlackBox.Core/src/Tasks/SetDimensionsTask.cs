using System.Collections.Generic;
using System.IO;
using System.Xml;
using Durian.Interop.TouchScreen;
using BlackBox.Core.Settings;

namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Task to send and update panel dimensions (width, height, active X and Y).
    /// </summary>
    public class SetDimensionsTask : AbstractTask
    {
        /// <summary>
        /// Local variable to store panel dimension.
        /// </summary>
        private PanelDimension dimensionFromFile = new PanelDimension();

        /// <summary>
        /// List of setting responses which has received from board device.
        /// </summary>
        private List<DurianSetting> responseList = new List<DurianSetting>();

        /// <summary>
        /// Set dimensions task instance constructor.
        /// </summary>
        /// <param name="name">Name of the task.</param>
        /// <param name="runLimit">Run limit.</param>
        public SetDimensionsTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        /// <summary>
        /// Raise the start event of the task.
        /// </summary>
        protected override void Execute()
        {
            RaiseStartEvent(-1);
            responseList.Clear();
        }

        /// <summary>
        /// Update the dimensions (width, height, active X and Y) of the panel.
        /// </summary>
        /// <param name="panelX">Panel width.</param>
        /// <param name="panelY">Panel height.</param>
        /// <param name="activeX">Active area width.</param>
        /// <param name="activeY">Active area height.</param>
        public void UpdateDimensions(string panelX, string panelY, string activeX, string activeY)
        {
            PanelDimension dimension = new PanelDimension();

            // Convert user input from string to unsigned short.
            if (!(ushort.TryParse(panelX, out dimension.PanelWidth) &&
                  ushort.TryParse(panelY, out dimension.PanelHeight) &&
                  ushort.TryParse(activeX, out dimension.ActiveWidth) &&
                  ushort.TryParse(activeY, out dimension.ActiveHeight)))
            {
                RaiseProgressEvent("InvalidInput", 0);
                return;
            }

            // Make sure the dimensions are valid.
            if (dimension.PanelWidth == 0 ||
                dimension.PanelHeight == 0 ||
                dimension.ActiveWidth == 0 ||
                dimension.ActiveHeight == 0)
            {
                RaiseProgressEvent("ZeroDimensions", 0);
                return;
            }
            
            // Make sure the active area is not larger than panel.
            if (dimension.PanelWidth < dimension.ActiveWidth ||
                dimension.PanelHeight < dimension.ActiveHeight)
            {
                RaiseProgressEvent("InvalidDimensions", 0);
                return;
            }

            DurianSetting setPanelX;
            DurianSetting setPanelY;
            DurianSetting setActiveX;
            DurianSetting setActiveY;
            DurianSetting setBoardX;

            setPanelX = Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_DISPLAY_RANGE_X];
            setPanelX.SettingUpdate += OnSettingUpdate;
            responseList.Add(setPanelX);

            setPanelY = Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_DISPLAY_RANGE_Y];
            setPanelY.SettingUpdate += OnSettingUpdate;
            responseList.Add(setPanelY);

            setActiveX = Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_ACTIVE_AREA_X];
            setActiveX.SettingUpdate += OnSettingUpdate;
            responseList.Add(setActiveX);

            setActiveY = Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_ACTIVE_AREA_Y];
            setActiveY.SettingUpdate += OnSettingUpdate;
            responseList.Add(setActiveY);

            setBoardX = Device.Settings[false, ParentNode.P_CALIBRATION, ChildNode.C_BOARD_RANGE_X];
            setBoardX.SettingUpdate += OnSettingUpdate;
            responseList.Add(setBoardX);

            setPanelX.Set(panelX);
            setPanelY.Set(panelY);
            setActiveX.Set(activeX);
            setActiveY.Set(activeY);
            setBoardX.Set(panelX);

            // Re-generate the file only if it doesn't exist or some of the values has be updated.
            if (!File.Exists(GetDimensionsFilePath()) ||
                dimension.PanelWidth != dimensionFromFile.PanelWidth ||
                dimension.PanelHeight != dimensionFromFile.PanelHeight ||
                dimension.ActiveWidth != dimensionFromFile.ActiveWidth ||
                dimension.ActiveHeight != dimensionFromFile.ActiveHeight)
            {
                GenerateDimensionsFile(dimension);
            }
        }

        /// <summary>
        /// Get current saved dimensions.
        /// </summary>
        /// <param name="dimension">Panel dimension struct.</param>
        public void GetCurrentSettings(ref PanelDimension dimension)
        {
            dimension.PanelWidth = (ushort)(Device != null ? Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_DISPLAY_RANGE_X].Value : (ushort)0);
            dimension.PanelHeight = (ushort)(Device != null ? Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_DISPLAY_RANGE_Y].Value : (ushort)0);
            dimension.ActiveWidth = (ushort)(Device != null ? Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_ACTIVE_AREA_X].Value : (ushort)0);
            dimension.ActiveHeight = (ushort)(Device != null ? Device.Settings[false, ParentNode.P_CONFIGURATION, ChildNode.C_ACTIVE_AREA_Y].Value : (ushort)0);
        }

        /// <summary>
        /// Called after board device response to the setting command.
        /// </summary>
        /// <param name="setting">Setting object which has received the response.</param>
        private void OnSettingUpdate(DurianSetting setting)
        {
            // Test could have been aborted before receiving the response.
            if (responseList.Contains(setting))
            {
                responseList.Remove(setting);
            }
            
            setting.SettingUpdate -= OnSettingUpdate;

            if (responseList.Count == 0)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
        }

        /// <summary>
        /// Get [model number]-dimensions.xml file path.
        /// </summary>
        /// <returns>Dimensions.xml file path</returns>
        private string GetDimensionsFilePath()
        {
            return string.Format("{0}\\{1}-dimensions.xml", TaskCommon.FileOutputPath, Device.ModelNumber.ToString());
        }

        /// <summary>
        /// Read panel dimensions from the file.
        /// </summary>
        /// <param name="dimension">Panel dimension struct.</param>
        /// <returns>True if the file exists. False otherwise.</returns>
        public bool LoadDimensionsFromFile(ref PanelDimension dimension)
        {
            string filePath = GetDimensionsFilePath();

            if (File.Exists(filePath))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(filePath);

                XmlElement root = doc.DocumentElement;

                XmlNode newPanelWidth = root.SelectSingleNode("PanelWidth");
                XmlNode newPanelHeight = root.SelectSingleNode("PanelHeight");
                XmlNode newActiveAreaWidth = root.SelectSingleNode("ActiveAreaWidth");
                XmlNode newActiveAreaHeight = root.SelectSingleNode("ActiveAreaHeight");

                if (newPanelWidth != null)
                {
                    ushort.TryParse(newPanelWidth.InnerText, out dimension.PanelWidth);
                }
                if (newPanelHeight != null)
                {
                    ushort.TryParse(newPanelHeight.InnerText, out dimension.PanelHeight);
                }
                if (newActiveAreaWidth != null)
                {
                    ushort.TryParse(newActiveAreaWidth.InnerText, out dimension.ActiveWidth);
                }
                if (newActiveAreaHeight != null)
                {
                    ushort.TryParse(newActiveAreaHeight.InnerText, out dimension.ActiveHeight);
                }

                dimensionFromFile = dimension;

                return true;
            }

            dimensionFromFile = dimension;

            return false;
        }

        /// <summary>
        /// Generate [model number]-dimension.xml file.
        /// </summary>
        /// <param name="dimension">dimensions struct</param>
        public void GenerateDimensionsFile(PanelDimension dimension)
        {
            XmlDocument doc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(xmldecl);

            XmlElement root = doc.CreateElement("PanelDimensions");
            root.SetAttribute("Unit", "mm");
            root.SetAttribute("Type", "UInt16");
            doc.AppendChild(root);

            XmlElement newPanelWidth = doc.CreateElement("PanelWidth");
            newPanelWidth.InnerText = dimension.PanelWidth.ToString();

            XmlElement newPanelHeight = doc.CreateElement("PanelHeight");
            newPanelHeight.InnerText = dimension.PanelHeight.ToString();

            XmlElement newActiveAreaWidth = doc.CreateElement("ActiveAreaWidth");
            newActiveAreaWidth.InnerText = dimension.ActiveWidth.ToString();

            XmlElement newActiveAreaHeight = doc.CreateElement("ActiveAreaHeight");
            newActiveAreaHeight.InnerText = dimension.ActiveHeight.ToString();

            root.AppendChild(newPanelWidth);
            root.AppendChild(newPanelHeight);
            root.AppendChild(newActiveAreaWidth);
            root.AppendChild(newActiveAreaHeight);

            doc.Save(GetDimensionsFilePath());
        }

        public override void Abort()
        {
            foreach (var response in responseList)
            {
                response.SettingUpdate -= OnSettingUpdate;
            }

            responseList.Clear();

            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }

        public struct PanelDimension
        {
            public ushort PanelWidth;
            public ushort PanelHeight;
            public ushort ActiveWidth;
            public ushort ActiveHeight;
        }
    }
}
