/*
 * Shows the settings of one IDevice as a tree, with buttons that pass refresh, commit, undo,
 * default, restart, checksum and file load/save requests to the device. Setting names are dotted
 * paths that may contain [index] parts. RootName and LeafName split these names, and FindNode
 * walks the tree by node Name keys. UpdateNode creates any missing group nodes, then adds or
 * refreshes a setting node and its Location, Rewrites, RAM, ROM and History children. Assigning
 * Device subscribes to SettingsReceived, clears the tree and rebuilds it; each later event from
 * that device reruns UpdateTree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Settings;

namespace BlackBox.Gui
{
    //----------------------------------------------------------------------
    // This class is a container control having a settings tree, buttons for
    // manipulating settings.
    //----------------------------------------------------------------------
    public class SettingsPanel : ContainerControl
    {
        /// <summary>
        /// Null until the Device property is assigned; every button handler checks it and does
        /// nothing while it is null.
        /// </summary>
        private IDevice device;
        /// <summary>
        /// Setting nodes are keyed in TreeNode.Name by their full setting name, and FindNode
        /// depends on that key; a setting node's Tag holds its ISetting.
        /// </summary>
        private TreeViewWithoutAutoExpand treeView;
        private Button refreshButton;
        private Button commitButton;
        private Button undoButton;
        private Button undoROMOnlySettingsButton;
        private Button commitDefaultsButton;
        private Button restoreDefaultsButton;
        private Button restartButton;
        private Button checksumButton;
        private Button loadButton;
        private Button saveButton;
        private ContextMenuStrip treeviewMenu;
        private ToolStripMenuItem undoMenu;
        /// <summary>
        /// Node last right-clicked, used by the context menu's Undo. Left clicks do not change it,
        /// and it stays set after the menu closes.
        /// </summary>
        private TreeNode currentSelectedTreeNode;

        public SettingsPanel()
        {
            device = null;

            // Tree
            treeView = new TreeViewWithoutAutoExpand();
            // Adding the Fill-docked tree first puts it at the front of the z-order, so the
            // bottom-docked buttons are laid out before it and the tree takes only the space they
            // leave.
            treeView.Dock = DockStyle.Fill;
            treeView.PathSeparator = ".";
            treeView.ShowPlusMinus = true;
            // Editing is switched on for the whole tree; treeView_BeforeLabelEdit narrows it to
            // nodes whose Tag holds an ISetting.
            treeView.LabelEdit = true;
            treeView.ShowNodeToolTips = true;
            treeView.BeforeLabelEdit += new NodeLabelEditEventHandler(treeView_BeforeLabelEdit);
            treeView.AfterLabelEdit += new NodeLabelEditEventHandler(treeView_AfterLabelEdit);   
            Controls.Add(treeView);

            // Buttons
            refreshButton = new Button();
            refreshButton.Text = "Refresh";
            refreshButton.Dock = DockStyle.Bottom;
            refreshButton.Click += new EventHandler(refreshButton_Click);
            Controls.Add(refreshButton);

            commitButton = new Button();
            commitButton.Text = "Commit";
            commitButton.Dock = DockStyle.Bottom;
            commitButton.Click += new EventHandler(commitButton_Click);
            Controls.Add(commitButton);

            undoButton = new Button();
            undoButton.Text = "Undo";
            undoButton.Dock = DockStyle.Bottom;
            undoButton.Click += new EventHandler(undoButton_Click);
            Controls.Add(undoButton);

            undoROMOnlySettingsButton = new Button();
            undoROMOnlySettingsButton.Text = "Undo ROM Only Settings";
            undoROMOnlySettingsButton.Dock = DockStyle.Bottom;
            undoROMOnlySettingsButton.Click += new EventHandler(undoROMOnlySettingsButton_Click);
            Controls.Add(undoROMOnlySettingsButton);

            commitDefaultsButton = new Button();
            commitDefaultsButton.Text = "Commit Defaults";
            commitDefaultsButton.Dock = DockStyle.Bottom;
            commitDefaultsButton.Click += new EventHandler(commitDefaultsButton_Click);
            Controls.Add(commitDefaultsButton);

            restoreDefaultsButton = new Button();
            restoreDefaultsButton.Text = "Restore Defaults";
            restoreDefaultsButton.Dock = DockStyle.Bottom;
            restoreDefaultsButton.Click += new EventHandler(restoreDefaultsButton_Click);
            Controls.Add(restoreDefaultsButton);

            restartButton = new Button();
            restartButton.Text = "Restart";
            restartButton.Dock = DockStyle.Bottom;
            restartButton.Click += new EventHandler(restartButton_Click);
            Controls.Add(restartButton);

            checksumButton = new Button();
            checksumButton.Text = "Checksum";
            checksumButton.Dock = DockStyle.Bottom;
            checksumButton.Click += new EventHandler(checksumButton_Click);
            Controls.Add(checksumButton);

            loadButton = new Button();
            loadButton.Text = "Load";
            loadButton.Dock = DockStyle.Bottom;
            loadButton.Click += new EventHandler(loadButton_Click);
            Controls.Add(loadButton);

            saveButton = new Button();
            saveButton.Text = "Save";
            saveButton.Dock = DockStyle.Bottom;
            saveButton.Click += new EventHandler(saveButton_Click);
            Controls.Add(saveButton);

            // Outer nodes
            treeView.Nodes.Add("Device");
            treeView.Nodes.Add("Driver");

            // Trigger event handler for double click
            treeView.NodeMouseClick      += new TreeNodeMouseClickEventHandler(treeView_NodeMouseClick);
            treeView.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(treeView_NodeMouseDoubleClick);
            
            // ContextMenu
            treeviewMenu = new ContextMenuStrip();
            undoMenu = new ToolStripMenuItem();
            undoMenu.Text = "Undo";
            treeviewMenu.Items.Add(undoMenu as ToolStripItem);
            undoMenu.Click += new EventHandler(undoMenu_Click);
            treeView.ContextMenuStrip = treeviewMenu;
        }

        private void treeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            //If node text has '=' character it indicates it is real node, not a group.
            if (e.Node.Text.IndexOf("=") > 0 && !e.Node.IsEditing)
            {
                // Sub-nodes such as 'Location = ROM' also pass the '=' check, but BeforeLabelEdit
                // cancels their edit because their Tag is empty. Selecting the node keeps the
                // highlight on the node being edited.
                e.Node.BeginEdit();
                treeView.SelectedNode = e.Node;
            }
        }

        /// <summary>
        /// Undoes one setting node, or every setting node below a group by recursing through its
        /// children. A node counts as a setting when '=' appears after its first character. Such a
        /// node with no ISetting in Tag, like a Location or RAM child, is skipped, and its own
        /// children are not visited.
        /// </summary>
        private void Undo(TreeNode treeNode)
        {
            if (treeNode.Text.IndexOf('=') > 0)
            {
                ISetting setting = treeNode.Tag as ISetting;
                if (setting != null)
                {
                    setting.Undo();
                }
            }
            else
            {
                foreach (TreeNode subNode in treeNode.Nodes)
                {
                    Undo(subNode);
                }
            }
        }

        private void treeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // A right click on a TreeView does not select the node by itself, so the node is
            // selected here and remembered for undoMenu_Click.
            if (e.Button == MouseButtons.Right)
            {
                currentSelectedTreeNode = e.Node;
                treeView.SelectedNode = e.Node;
            }
        }

        private void undoMenu_Click(object sender, EventArgs e)
        {
            if (currentSelectedTreeNode != null)
            {
                Undo(currentSelectedTreeNode);
            }
        }

        //
        // Toggle display of individual buttons
        // 
        #region ToogleButtonProperties
        public bool ShowRefreshButton
        {
            get
            {
                // Control.Visible reads false while the panel or one of its parents is hidden, so
                // these getters can return false even after true was assigned.
                return refreshButton.Visible;
            }
            set
            {
                refreshButton.Visible = value;
            }
        }
        public bool ShowCommitButton
        {
            get
            {
                return commitButton.Visible;
            }
            set
            {
                commitButton.Visible = value;
            }
        }
        public bool ShowUndoButton
        {
            get
            {
                return undoButton.Visible;
            }
            set
            {
                undoButton.Visible = value;
            }
        }
        public bool ShowUndoROMOnlySettingsButton
        {
            get
            {
                return undoROMOnlySettingsButton.Visible;
            }
            set
            {
                undoROMOnlySettingsButton.Visible = value;
            }
        }
        public bool ShowCommitDefaultsButton
        {
            get
            {
                return commitDefaultsButton.Visible;
            }
            set
            {
                commitDefaultsButton.Visible = value;
            }
        }
        public bool ShowRestoreDefaultsButton
        {
            get
            {
                return restoreDefaultsButton.Visible;
            }
            set
            {
                restoreDefaultsButton.Visible = value;
            }
        }
        public bool ShowRestartButton
        {
            get
            {
                return restartButton.Visible;
            }
            set
            {
                restartButton.Visible = value;
            }
        }
        public bool ShowLoadButton
        {
            get
            {
                return loadButton.Visible;
            }
            set
            {
                loadButton.Visible = value;
            }
        }
        public bool ShowSaveButton
        {
            get
            {
                return saveButton.Visible;
            }
            set
            {
                saveButton.Visible = value;
            }
        }
        public bool ShowAllButtons
        {
            get
            {
                // True only when all nine listed buttons are visible; the setter shows or hides
                // the same nine. The checksum button is not among them, so it keeps its own
                // visibility.
                return refreshButton.Visible &&
                       commitButton.Visible &&
                       undoButton.Visible &&
                       undoROMOnlySettingsButton.Visible &&
                       commitDefaultsButton.Visible &&
                       restoreDefaultsButton.Visible &&
                       restartButton.Visible &&
                       loadButton.Visible &&
                       saveButton.Visible;
            }
            set
            {
                refreshButton.Visible = value;
                commitButton.Visible = value;
                undoButton.Visible = value;
                undoROMOnlySettingsButton.Visible = value;
                commitDefaultsButton.Visible = value;
                restoreDefaultsButton.Visible = value;
                restartButton.Visible = value;
                loadButton.Visible = value;
                saveButton.Visible = value;
            }
        }
        #endregion

        //
        // Page button handlers
        //
        #region ButtonHandlers
        private void refreshButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                device.Settings.RefreshAll();
            }
        }

        private void commitButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                device.Settings.ForceAllSettings();
                device.Settings.CommitAll();
            }
        }

        private void undoButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                device.Settings.UndoAll();
            }
        }

        private void undoROMOnlySettingsButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                device.Settings.UndoROMOnlySettings();
            }
        }

        private void commitDefaultsButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                Form owner = null;
                // The first open form, if there is one, owns the message box so the box stays tied
                // to the application window; with no open form, the box is shown unowned.
                if (Application.OpenForms.Count > 0)
                {
                    owner = Application.OpenForms[0] as Form;
                }

                // Button2 (No) is the default, so pressing Enter leaves the defaults untouched;
                // only an explicit Yes reaches CommitAllDefaults.
                DialogResult dialogResult = MessageBox.Show(owner,
                                                            "You are about to overwrite the default values. Are you sure you want to do this?",
                                                            "Updating default values",
                                                            MessageBoxButtons.YesNo,
                                                            MessageBoxIcon.Warning,
                                                            MessageBoxDefaultButton.Button2);
                if (dialogResult == DialogResult.Yes)
                {
                    device.Settings.CommitAllDefaults();
                }
            }
        }

        private void restoreDefaultsButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                device.Settings.RestoreAllDefaults();
            }
        }

        private void restartButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                device.Restart();
            }
        }

        private void checksumButton_Click(object sender, EventArgs e)
        {
            if (device != null)
            {
                device.Settings.CheckFlashChecksum();
            }
        }

        private void loadButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "XML files (*.xml)|*.xml|Settings files (*.vxx)|*.vxx|Cougar files (*.easyTree)|*.easyTree|All files (*.*)|*.*";
                // FilterIndex is 1-based, so 1 preselects the XML entry.
                openFileDialog.FilterIndex = 1;
                // RestoreDirectory puts the process's current directory back after the dialog
                // closes.
                openFileDialog.RestoreDirectory = true;

                // Cancelling the dialog loads nothing.
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    device.Settings.LoadFile(openFileDialog.FileName);
                }
            }
        }

        private void saveButton_Click(object sender, System.EventArgs e)
        {
            if (device != null)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "XML files (*.xml)|*.xml|Settings files (*.vxx)|*.vxx|EasyTree files (*.easytree)|*.easytree|All files (*.*)|*.*";
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.RestoreDirectory = true;

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    device.Settings.SaveFile(saveFileDialog.FileName);
                }
            }
        }
        #endregion

        //
        // Label editing event handlers
        //
        #region LabelEditingHandlers
        private void treeView_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // Group nodes and the Location, Rewrites, RAM, ROM and History children carry no
            // ISetting in Tag, so only setting nodes enter edit mode.
            ISetting setting = e.Node.Tag as ISetting;
            if (setting == null)
            {
                // Only allow editing of setting nodes, not grouping nodes
                e.CancelEdit = true;
            }
        }
        private void treeView_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            ISetting setting = e.Node.Tag as ISetting;
            // Label is null when editing ends without changed text, so nothing is set.
            if (e.Label == null)
            {
                return;
            }

            // Strip any leading current value
            string newValue = e.Label;
            if (newValue.Contains("="))
            {
                // LastIndexOf keeps only the text after the last '='. For example, 'Gain = 7'
                // becomes ' 7', then '7' after Trim. Text without any '=' is used as typed.
                newValue = newValue.Remove(0, newValue.LastIndexOf('=') + 1);
            }
            newValue = newValue.Trim();
            
            // Convert string HEX to string DEC for dynamic update via
            // SetDynamicSetting since apparently it only takes decimal
            // strings at present.
            if (newValue.StartsWith("0x"))
            {
                // For example, '0x1F' becomes '01F', which parses as hex 31, so '31' is passed on.
                // Only a lowercase '0x' prefix is recognised, and text that fails to parse is
                // passed on unchanged.
                string hexBuffer = newValue.Replace("x", string.Empty);
                long  decBuffer;

                if (long.TryParse(hexBuffer,
                                  System.Globalization.NumberStyles.HexNumber,
                                  null,
                                  out decBuffer))
                {
                    newValue = decBuffer.ToString();
                }
            }

            // Set the setting if it is different.
            // We must do this in another thread, to allow the old edit 
            // box to close (by the framework: apparently there is no
            // interface to force closing it).
            if (newValue != setting.Value.ToString())
            {
                // The label is first rewritten to 'leaf = current value' so the typed text does
                // not stay on screen; it shows the new value only once UpdateNode rewrites it
                // later. If Set throws, the message is shown and the editor reopens on the same
                // node for another try.
                this.BeginInvoke(new MethodInvoker(
                    delegate()
                    {
                        // Change node title text
                        e.Node.Text = string.Format("{0} = {1}",
                                                    LeafName(setting.Name),
                                                    setting.Value);

                        try
                        {
                            setting.Set(newValue);
                        }
                        catch (Exception exception)
                        {
                            e.CancelEdit = true;
                            
                            MessageBox.Show(exception.Message);
                            
                            e.Node.BeginEdit();	
                        }
                    })
                );
            }
            else
            {
                // The value did not change, so cancelling puts back the label the node had before
                // editing.
                e.CancelEdit = true;
            }
        }
        #endregion

        // Public interface
        #region IMPLEMENTATION
        public IDevice Device
        {
            get
            {
                return device;
            }
            set
            {
                // Detaching from the previous device first stops its SettingsReceived events from
                // rebuilding this tree. Assigning null stops here and leaves the existing nodes in
                // place.
                ClearDeviceCallback();
                device = value;
                if(device != null)
                {
                    UpdateUndoROMOnlySettingsButtonStatus(device.IsOTP);
                    // The handler is attached before UpdateSettings is called, so a
                    // SettingsReceived raised as a result of that request is not missed.
                    device.SettingsReceived += OnSettingsReceived;                   
                    device.UpdateSettings();  
                    // Invoke clears the tree on the UI thread before returning, which removes the
                    // placeholder nodes and the previous device's nodes so UpdateTree starts from
                    // an empty tree.
                    Invoke(new UpdateDelegate(treeView.Nodes.Clear));
                    UpdateTree();
                }
            }
        }
        private void UpdateUndoROMOnlySettingsButtonStatus(bool visible)
        {
            // The button's visibility follows the device's IsOTP flag and overrides any earlier
            // ShowUndoROMOnlySettingsButton value.
            this.InvokeIfRequired(new Action(() =>
            {
                this.undoROMOnlySettingsButton.Visible = visible;
            }));
        }
        #endregion

        // Helper functions
        #region HELPERS

        private delegate void UpdateDelegate();
        private void OnSettingsReceived(IDevice sender, bool driver, uint p_eError)
        {
            // Events from a device other than the current one leave the tree untouched.
            if (sender == device)
            {
                UpdateTree();
            }
        }
        private void UpdateTree()
        {
            // BeginUpdate and EndUpdate suspend repainting while every setting is refreshed. The
            // null check sits inside the delegate, so it sees the device that is current when the
            // delegate runs.
            this.InvokeAsyncIfRequired(new Action(() =>
            {
                treeView.BeginUpdate();

                if (device != null)
                {
                    foreach (ISetting setting in device.Settings)
                    {
                        UpdateNode(setting.Name, setting);
                    }
                }

                treeView.EndUpdate();
            }));
        }

        /// <summary>
        /// Returns the node for name, creating it and any missing ancestors. Ancestors are made by
        /// recursing with a null setting, which gives a plain group node labelled with its leaf
        /// name. For 'Device.Touch.Gain', the calls create or reuse 'Device', then 'Device.Touch',
        /// and add 'Gain = value' beneath it. An existing group node is returned unchanged when
        /// setting is null.
        /// </summary>
        private TreeNode UpdateNode(string name, ISetting setting)
        {
            // Find or create node
            TreeNode node = FindNode(name);
            if (node == null)
            {
                // Determine the collection, root node, and leaf node names. 
                string   rootName = RootName(name);
                string   leafName = LeafName(name);
                // An empty root name means the node is top-level and goes into treeView.Nodes.
                TreeNodeCollection collection = string.IsNullOrEmpty(rootName) ? treeView.Nodes : UpdateNode(rootName, null).Nodes;

                // Construct the node
                node = new TreeNode();
                node.Name = name;
                if (setting != null)
                {
                    node.Text = string.Format("{0} = {1}", leafName, setting.Value);
                    node.Tag = setting;
                    node.ToolTipText = setting.Info;

                    // The colour changes only when both values are non-null, and it compares their
                    // ToString texts; otherwise the node keeps its current colour.
                    if (setting.Value != null && setting.RomValue != null)
                    {
                        // Mark the node red if the value differs from the ROM value
                        if (setting.Value.ToString() != setting.RomValue.ToString())
                        {
                            node.ForeColor = Color.Red;
                        }
                        else
                        {
                            node.ForeColor = Color.Black;
                        }
                    }

                    // The children are added before node joins the tree. Their keys are the
                    // setting name plus '.Location', '.Rewrites' and so on, so later refreshes
                    // find them under this node.
                    UpdateLocationNode(name, setting, node);
                    UpdateRewritesNode(name, setting, node);
                    UpdateRamNode(name, setting, node);
                    UpdateRomNode(name, setting, node);
                    UpdateHistoryNode(name, setting, node);
                }
                else
                {
                    node.Text = leafName;
                }

                // Add the node
                collection.Add(node);
            }
            else if (setting != null)
            {
                // Update existing node
                string leafName = LeafName(name);
                string text = string.Format("{0} = {1}", leafName, setting.Value);
                // Properties are assigned only when they differ, so a refresh with no change
                // leaves the node as it is.
                if (node.Text != text)
                {
                    node.Text = text;
                }
                if (node.ToolTipText != setting.Info)
                {
                    node.ToolTipText = setting.Info;
                }

                if (setting.Value != null && setting.RomValue != null)
                {
                    // Mark the node red if the value differs from the ROM value
                    if (setting.Value.ToString() != setting.RomValue.ToString())
                    {
                        node.ForeColor = Color.Red;
                    }
                    else
                    {
                        node.ForeColor = Color.Black;
                    }
                }
                    
                UpdateLocationNode(name, setting, node);
                UpdateRewritesNode(name, setting, node);
                UpdateRamNode(name, setting, node);
                UpdateRomNode(name, setting, node);
                UpdateHistoryNode(name, setting, node);                
            }

            // Set color for parent node based on setting nodes underneath
            if (node.Text.IndexOf('=') > 0)
            {
                // Only setting nodes get here. Their direct parent turns red when any child is red
                // and black otherwise; the colour is not carried up to grandparents.
                node.Parent.ForeColor = Color.Black;
                foreach (TreeNode child in node.Parent.Nodes)
                {
                    if (child.ForeColor == Color.Red)
                    {
                        node.Parent.ForeColor = Color.Red;
                        break;
                    }
                }
            }


            return node;
        }

        private void UpdateLocationNode(string name, ISetting setting, TreeNode parent)
        {
            // The child key is the setting name plus '.Location', so RootName of this key is the
            // setting's own name and FindNode looks for the child among the setting node's
            // children.
            name = string.Format("{0}.Location", name);

            string locString = null;
            switch (setting.MemLocation)
            {
                case Durian.Interop.TouchScreen.MemLocation.BOTH:
                    locString = string.Format("Location = BOTH");
                    break;

                case Durian.Interop.TouchScreen.MemLocation.ROM:
                    locString = string.Format("Location = ROM");
                    break;

                case Durian.Interop.TouchScreen.MemLocation.RAM:
                    locString = string.Format("Location = RAM");
                    break;

                default:
                    // Any MemLocation other than BOTH, ROM or RAM shows UNKNOWN.
                    locString = string.Format("Location = UNKNOWN");
                    break;           
            }

            TreeNode node = FindNode(name);
            if (node == null)
            {
                node = new TreeNode();
                node.Name = name;
                node.Text = locString;
                node.ToolTipText = setting.Info;
                parent.Nodes.Add(node);
            }
            else
            {
                if (node.Text != locString)
                {
                    node.Text = locString;
                }
                if (node.ToolTipText != setting.Info)
                {
                    node.ToolTipText = setting.Info;
                }
            }
        }

        private void UpdateRewritesNode(string name, ISetting setting, TreeNode parent)
        {
            name = string.Format("{0}.Rewrites", name);
            // For example, WritesRemaining 95 and WriteCount 5 give 'Rewrites = 95 / 5'.
            string rwString = string.Format("Rewrites = {0} / {1}", setting.WritesRemaining, setting.WriteCount);
            TreeNode node = FindNode(name);
            if (node == null)
            {
                node = new TreeNode();
                node.Name = name;
                node.Text = rwString;
                node.ToolTipText = setting.Info;
                parent.Nodes.Add(node);
            }
            else
            {
                if (node.Text != rwString)
                {
                    node.Text = rwString;
                }
                if (node.ToolTipText != setting.Info)
                {
                    node.ToolTipText = setting.Info;
                }
            }
        }

        private void UpdateRamNode(string name, ISetting setting, TreeNode parent)
        {
            // The RAM child is made only for BOTH or RAM locations and shows the current Value.
            if (setting.MemLocation == Durian.Interop.TouchScreen.MemLocation.BOTH || setting.MemLocation == Durian.Interop.TouchScreen.MemLocation.RAM)
            {
                name = string.Format("{0}.RAM", name);
                string ramString = string.Format("RAM = {0}", setting.Value);
                TreeNode node = FindNode(name);
                if (node == null)
                {
                    node = new TreeNode();
                    node.Name = name;
                    node.Text = ramString;
                    node.ToolTipText = setting.Info;
                    parent.Nodes.Add(node);
                }
                else
                {
                    if (node.Text != ramString)
                    {
                        node.Text = ramString;
                    }
                    if (node.ToolTipText != setting.Info)
                    {
                        node.ToolTipText = setting.Info;
                    }
                }
            }
        }

        private void UpdateRomNode(string name, ISetting setting, TreeNode parent)
        {
            // The ROM child is made only for BOTH or ROM locations and shows RomValue.
            if (setting.MemLocation == Durian.Interop.TouchScreen.MemLocation.BOTH || setting.MemLocation == Durian.Interop.TouchScreen.MemLocation.ROM)
            {
                name = string.Format("{0}.ROM", name);
                string romString = string.Format("ROM = {0}", setting.RomValue);
                TreeNode node = FindNode(name);
                if (node == null)
                {
                    node = new TreeNode();
                    node.Name = name;
                    node.Text = romString;
                    node.ToolTipText = setting.Info;
                    parent.Nodes.Add(node);
                }
                else
                {
                    if (node.Text != romString)
                    {
                        node.Text = romString;
                    }
                    if (node.ToolTipText != setting.Info)
                    {
                        node.ToolTipText = setting.Info;
                    }
                }
            }
        }

        private void UpdateHistoryNode(string name, ISetting setting, TreeNode parent)
        {          
            if (setting.MemLocation == Durian.Interop.TouchScreen.MemLocation.BOTH || setting.MemLocation == Durian.Interop.TouchScreen.MemLocation.ROM)
            {
                // History appears only for ROM or BOTH locations that have at least one History
                // entry.
                if (setting.History.Count > 0)
                {
                    name = string.Format("{0}.History", name);
                    TreeNode node = FindNode(name);
                    if(node == null)
                    {
                        node = new TreeNode();
                        node.Name = name;
                        node.Text = "History";
                        parent.Nodes.Add(node);
                    }

                    // Entries are rebuilt from scratch on every refresh, keyed
                    // '<name>.History[0]', '[1]' and so on in History's enumeration order. The
                    // History node itself gets no tooltip.
                    node.Nodes.Clear();
                    int i = 0;
                    foreach (object o in setting.History)
                    {
                        TreeNode item = new TreeNode();
                        item.Name = string.Format("{0}[{1}]", name, i);
                        item.Text = o.ToString();
                        node.Nodes.Add(item);
                        ++i;
                    }
                }
            }
        }

        /// <summary>
        /// Walks from the top of the tree. The parent is found recursively through RootName, then
        /// the full key is looked up among that parent's children with the collection's key
        /// indexer. A missing level, or no child with that key, gives null.
        /// </summary>
        private TreeNode FindNode(string name)
        {
            string rootName = RootName(name);

            TreeNodeCollection siblings;
            if(string.IsNullOrEmpty(rootName))
            {
                siblings = treeView.Nodes;
            }
            else
            {
                TreeNode node = FindNode(rootName);
                if(node == null)
                {
                    return null;
                }

                siblings = node.Nodes;
            }

            return siblings[name];
        }

        /// <summary>
        /// For example, 'A.B[2].C' splits on '.' and '[' into A, B, 2], C. Every part but the last
        /// is rejoined, and a part holding ']' is joined with '[' instead of '.', giving 'A.B[2]'.
        /// A name with no separator gives an empty string, which means top level.
        /// </summary>
        private string RootName(string name)
        {
            // Determine the root node name
            string[] names = name.Split('.', '[');
            if(names.Length <= 1)
            {
                return "";
            }
            string rootName = names[0];
            for (int i = 1; i < names.Length - 1; ++i)
            {
                if (names[i].Contains("]"))
                {
                    rootName = string.Format("{0}[{1}", rootName, names[i]);
                }
                else
                {
                    rootName = string.Format("{0}.{1}", rootName, names[i]);
                }
            }

            return rootName;
        }

        /// <summary>
        /// Takes the last part after splitting on '.' and '['; an index part gets its '[' back. For
        /// example, 'A.B[2]' gives '[2]' and 'A.B.C' gives 'C'.
        /// </summary>
        private string LeafName(string name)
        {
            string[] names = name.Split('.', '[');
            string leafName = names[names.Length - 1];
            if (leafName.Contains("]"))
            {
                leafName = '[' + leafName;
            }
            return leafName;
        }

        /// <summary>
        /// Detaches only the SettingsReceived handler. The device reference stays, so the buttons
        /// still act on it.
        /// </summary>
        public void ClearDeviceCallback()
        {
            if (device != null)
            {
                device.SettingsReceived -= OnSettingsReceived;
            }
        }
        #endregion
    }

    /// <summary>
    /// TreeView whose double-click messages never reach the default window procedure, so the native
    /// control does not act on them itself; all other messages pass through unchanged.
    /// </summary>
    internal class TreeViewWithoutAutoExpand : TreeView
    {
        protected override void DefWndProc(ref Message m)
        {
            if (m.Msg == 0x0203)
            {
                // WM_LBUTTONDBLCLK = 0x0203
                return;
            }
            else
            {
                base.DefWndProc(ref m);
            }
        }
    }
}
