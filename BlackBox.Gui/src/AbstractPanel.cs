namespace BlackBox.Gui
{
    using System.Windows.Forms;

    /// <summary>
    /// Base class for panels used to control the Gui.
    /// </summary>
    public abstract class AbstractPanel : ContainerControl
    {
        /// <summary>
        /// Gets or sets a value indicating whether the panel should be shown by default during system startup.
        /// </summary>
        public bool ShowPanelByDefault { get { return this.showPanelByDefault; } set { this.showPanelByDefault = value; } }
        /// <summary>
        /// Gets or sets a value indicating whether the Information Panel should be hidden for this Panel.
        /// </summary>
        public bool HideInfoPanel { get { return this.hideInfoPanel; } set { this.hideInfoPanel = value; } }

        private bool showPanelByDefault = true;
        private bool hideInfoPanel = false;
    }
}
