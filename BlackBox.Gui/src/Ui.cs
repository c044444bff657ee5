/*
 * Declares the Ui contract for a task-bound view: its owned task type, the task it shows, display
 * defaults, show/hide/close calls and key-up handling. WaveFormType lists the waveform variants.
 */
using System;
using BlackBox.Core.Tasks;
using System.Windows.Forms;
using BlackBox.Core;

namespace BlackBox.Gui
{
    public interface Ui
    {
        Type OwnedTaskType
        {
            get;
        }
        ITask Task
        {
            get;
            set;
        }
        
        Boolean ShowPanelByDefault
        {
            get;
            set;
        }

        void Show();
        void Hide();
        void Close();

        bool HideInfoPanel { get; set; }
        
        Boolean HandleOnKeyUp(KeyEventArgs e);
    }
    public enum WaveFormType {Normal, Trigger, NoAmbientSubtraction, Ambient, Led, Filtered, 
                              Normalised, Reference};
}
