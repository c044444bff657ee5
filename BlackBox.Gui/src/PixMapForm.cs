/*
 * Lets a user view and edit each camera's pixel map as a grid of checkboxes and send it back to
 * the device as text. For every camera the device reports, a grid is built with a header row and
 * column at index 0 and bit boxes after them, loaded from the device's map, and a textbox shows
 * the same map as a bracketed list of numbers. Names such as "Cam1 Row3 Col4" are the only link
 * from a box back to its camera, row and column, and are parsed again on each change. Editing
 * boxes rewrites the textbox; only Submit sends that text to the device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BlackBox.Core;
using BlackBox.Core.Settings;

namespace BlackBox.Gui
{
    /// <summary>
    /// This following code shows checkboxes representing the pixels of the Pixel Map.
    /// This code is compatible with dual camera detection boards too.
    /// Pixel Map checkboxes and textboxes can be added. (Camera1, Camera2)
    /// </summary>
    public class PixMapForm : Form
    {
        private IDevice device;
        private PixMapValue pixMapvalue;
        private IContainer components = null;
        /// <summary>
        /// Replaced by the device's count in the constructor before any grid is built.
        /// </summary>
        private uint numCameras = 2;
        private int checkboxGap = 2;
        private int checkboxWidth = 16;
        private int checkboxHeight = 16;
        /// <summary>
        /// Both sizes count only bit boxes; each grid gets one more header row and column, and
        /// numCheckboxPerColumn also sets how many numbers the textbox holds and the width each
        /// value's binary string is padded to.
        /// </summary>
        private int numCheckboxPerRow = 10;
        private int numCheckboxPerColumn = 10;
        /// <summary>
        /// Keyed by names from checkBoxName; textboxes and buttons are keyed by cameraName, which
        /// is also each of their Tags.
        /// </summary>
        private Dictionary<String, CheckBox> checkboxes = new Dictionary<string, CheckBox>();
        private Dictionary<String, TextBox> textboxes = new Dictionary<string, TextBox>();
        private Dictionary<String, Button> buttons = new Dictionary<string, Button>();

        /// <summary>
        /// PixMapForm constructor.
        /// </summary>
        public PixMapForm(IDevice device)
        {
            InitializeComponent();
            this.device = device;
            this.numCameras = device.NumCameras;
            // Layout is suspended while the grids are added so the form lays out once at the end.
            this.SuspendLayout();
            SetUpPixelMap();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// This code is used for creating checboxes and textboxes for the pixel map.
        /// </summary>
        public void SetUpPixelMap()
        {
            // Order matters: the boxes and textbox must exist before SetCheckbox finds boxes by
            // name and UpdateTextBox writes the text.
            for (int i = 0; i < numCameras; i++)
            {
                SetupCheckbox(i);
                SetCheckbox(i);
                UpdateTextBox(i);
            }
        }

        /// <summary>
        /// This code sets the checkboxes of a camera from the device's Pixel Map.
        /// </summary>
        public void SetCheckbox(int camera)
        {
            if (device != null)
            {
                pixMapvalue = device.GetPixMap((uint)camera);
                // One value per column is expected; column c reads element c-1.
                uint[] cBList = pixMapvalue.Value;
                string[] cBListBinaryValue = new string[cBList.Length];
                for (int i = 0; i < cBList.Length; i++)
                {
                    // Padding to the column count lets a fixed offset from the right pick out each
                    // row's bit.
                    cBListBinaryValue[i] = Convert.ToString(cBList[i], 2).PadLeft(numCheckboxPerColumn,'0');
                }
                foreach (String name in checkboxes.Keys)
                {
                    if (getCamera(name) == camera)
                    {
                        int row = getRow(name);
                        int column = getColumn(name);
                        // Header boxes in row 0 or column 0 carry no bit and keep their state.
                        if (row > 0 && column > 0)
                        {
                            CheckBox checkBox = checkboxes[name];
                            // Row r reads the r-th digit from the right, so row 1 is bit 0; value
                            // 5 pads to "0000000101", checking rows 1 and 3 but not row 2. Each
                            // real change raises CheckedChanged, which rewrites the textbox.
                            checkBox.Checked = cBListBinaryValue[column - 1].Substring(numCheckboxPerColumn-row, 1).Equals("1");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This code is executed when the submit button is clicked.
        /// Which reads and applies the contents(Text) of the respective textbox to the Pixel Map.
        /// </summary>
        private void submitButton_OnClicked(object sender, EventArgs e)
        {
            Button selectedButton = sender as Button;
            string camera = (string)selectedButton.Tag;

            // The Tag has no "Row" part, so getCamera reads to its end; the text goes to the
            // device unchanged, whether typed by hand or built by UpdateTextBox.
            device.SetPixMap((uint)getCamera(camera), textboxes[camera].Text);
        }

        /// <summary>
        /// This code updates the camera's textbox from the checkboxes of the pixel map.
        /// </summary>
        private void UpdateTextBox(int camera)
        {
            // Rebuilds one value per column from scratch, the inverse of SetCheckbox: a checked
            // box at row r adds 2^(r-1), so rows 1 and 3 checked in column 3 give element 2 the
            // value 5.
            uint[] cBListVal = new uint[numCheckboxPerColumn];
            foreach (String name in checkboxes.Keys)
            {
                int camNum = getCamera(name);
                if (camNum == camera)
                {
                    int row = getRow(name);
                    int column = getColumn(name);
                    if (row > 0 && column > 0)
                    {
                        CheckBox checkBox = checkboxes[name];
                        if (checkBox.Checked)
                        {
                            cBListVal[column - 1] += (uint)Math.Pow(2, row - 1);
                        }
                    }
                }
            }

            string cameraname = cameraName(camera);
            if(textboxes.ContainsKey(cameraname))
            {
                // Gives "[v0,v1,...]" with no spaces, one value per column.
                string txt = "[" + cBListVal[0].ToString();
                for (int i = 1; i < numCheckboxPerColumn; i++)
                {
                    txt += ("," + cBListVal[i].ToString());
                }
                txt += "]";
                textboxes[cameraname].Text=txt;
            }
               
        }

        /// <summary>
        /// A checkbox is created for every pixel within the pixel map.
        /// A textbox and a submit button are created for the camera.
        /// </summary>
        private void SetupCheckbox(int camera)
        {
            GroupBox groupBox = new GroupBox();
            // With the default sizes each camera's group starts 232 px right of the previous one,
            // (11*16)+2*28, at Y 40, and is 198 by 216.
            groupBox.Location = new Point(((numCheckboxPerColumn + 1) * checkboxWidth + checkboxGap * (numCheckboxPerColumn + 18)) * camera, checkboxGap * 20);
            groupBox.Size = new Size((checkboxWidth + checkboxGap) * (numCheckboxPerRow + 1), (checkboxHeight + checkboxGap) * (numCheckboxPerColumn + 2));
            groupBox.Text = cameraName(camera);
            // Both loops run to their size inclusive, so index 0 adds the header row and column.
            for (int i = 0; i <= numCheckboxPerRow; i++)
            {
                for (int j = 0; j <= numCheckboxPerColumn; j++)
                {
                    CheckBox chkBox = new CheckBox();
                    chkBox.Location = getLocation(camera, i, j);
                    chkBox.Name = checkBoxName(camera, i, j);
                    chkBox.Size = new Size(checkboxWidth, checkboxHeight);
                    chkBox.CheckedChanged += new EventHandler(checkBox_CheckedChanged);
                    // Dictionary.Add throws on a name already present, so each camera can be set
                    // up only once.
                    checkboxes.Add(chkBox.Name, chkBox);
                    groupBox.Controls.Add(chkBox);
                }
            }
            this.Controls.Add(groupBox);

            TextBox tbox = new TextBox();
            tbox.Location = new Point(groupBox.Location.X, groupBox.Location.Y+ groupBox.Height + 10);
            tbox.Width = groupBox.Width;
            tbox.Height = 50;
            tbox.Tag = groupBox.Text;
            textboxes.Add(groupBox.Text, tbox);
            this.Controls.Add(tbox);

            Button btn = new Button();
            btn.Text = "Submit";
            btn.Left = groupBox.Location.X+ groupBox.Width - 60;
            btn.Top =  tbox.Bottom + 5;
            btn.Width = 60;
            btn.Tag = groupBox.Text;
            btn.Click += new EventHandler(submitButton_OnClicked);
            buttons.Add(groupBox.Text, btn);
            this.Controls.Add(btn);
            // The form is sized from the group just added, so the last camera decides it; two
            // cameras give 232+198+50 = 480 wide and 40+216+100 = 356 high.
            this.Width = groupBox.Location.X + groupBox.Width + 50;
            this.Height = groupBox.Location.Y + groupBox.Height + 100;
        }
       
        private string cameraName(int camera)
        {
            return "Cam" + String.Format("{0}", camera);
        }

        private string checkBoxName(int camera, int row, int column)
        {
            return "Cam" + String.Format("{0}", camera) + " Row" + String.Format("{0}", row) + " Col" + String.Format("{0}", column);
        }

        /// <summary>
        /// Row sets y and column sets x; bit boxes get a wider gap than the headers, so row 0 lands
        /// at y 22, row 1 at y 46 (20+16+10), column 0 at x 6 and column 1 at x 30.
        /// </summary>
        private Point getLocation(int camera, int row, int column)
        {
            int x = checkboxGap * 2;
            int y = checkboxGap * 10;
            if (row == 0)
            {
                y += (row * checkboxHeight) + checkboxGap;
            }
            else
            {
                y += (row * checkboxHeight) + (checkboxGap*5);
            }
            if (column == 0)
            {
                x += (column * checkboxWidth) + checkboxGap;
            }
            else
            {
                x += (column * checkboxWidth) + (checkboxGap * 5);
            }
            return new Point(x, y);
        }

        /// <summary>
        /// Reads the digits between "Cam" and "Row", or to the end when there is no "Row", so it
        /// parses both checkbox names and camera Tags; Trim drops the space before "Row".
        /// </summary>
        private int getCamera(string name)
        {
            int index1 = name.IndexOf("Cam");
            int index2 = name.IndexOf("Row");
            if(index2 < 0)
            {
                index2 = name.Length;
            }
            return int.Parse(name.Substring(index1+3, index2 - index1 - 3).Trim());
        }

        /// <summary>
        /// The name must hold "Row" before "Col", as checkbox names do.
        /// </summary>
        private int getRow(string name)
        {
            int index1 = name.IndexOf("Row");
            int index2 = name.IndexOf("Col");
            return int.Parse(name.Substring(index1+3, index2 - index1 - 3).Trim());
        }

        private int getColumn(string name)
        {
            int index1 = name.IndexOf("Col");
            return int.Parse(name.Substring(index1+3, name.Length - index1 - 3).Trim());
        }

        /// <summary>
        /// This code controls the behavior of the checkboxes within the pixel map.
        /// </summary>
        private void checkBox_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox selectedCheckBox = sender as CheckBox;
            int camera = getCamera(selectedCheckBox.Name);
            int row = getRow(selectedCheckBox.Name);
            int column = getColumn(selectedCheckBox.Name);
            // Box (0,0) sets every box of its camera, a row-0 box its column, a column-0 box its
            // row; bit boxes go straight to the textbox update.
            if (row == 0 && column == 0)
            {
                foreach (CheckBox chkBox in checkboxes.Values)
                {
                    if (getCamera(chkBox.Name) == camera)
                    {
                        // Each assignment that changes a box re-enters this handler, so headers
                        // reached from the corner spread to their own row or column; boxes already
                        // in that state raise nothing, which ends the recursion.
                        chkBox.Checked = selectedCheckBox.Checked;
                    }
                }
            }
            else if (row == 0 || column == 0)
            {
                if (row == 0)
                {
                    foreach (String name in checkboxes.Keys)
                    {
                        if (getCamera(name) == camera && getColumn(name) == column)
                        {
                            checkboxes[name].Checked = selectedCheckBox.Checked;
                        }
                    }
                }
                else if (column == 0)
                {
                    foreach (String name in checkboxes.Keys)
                    {
                        if (getCamera(name) == camera && getRow(name) == row)
                        {
                            checkboxes[name].Checked = selectedCheckBox.Checked;
                        }
                    }
                }
            }
            // Runs after every change so the textbox follows the boxes, while the device is only
            // written by Submit.
            UpdateTextBox(camera);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only form-level settings live here; AutoScroll shows scroll bars when the grids added
        /// later exceed the client area.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // PixMapForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 262);
            this.AutoScroll = true;
            this.Name = "PixMapForm";
            this.Text = "PixMapForm";
            this.ResumeLayout(false);
        }
        
    }
}
