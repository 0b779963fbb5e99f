using System.Collections.Generic;
using System.ComponentModel;

namespace Telmetra.Data
{
    /// <summary>
    /// A node of the source tree: a disk with its volumes as children. Ticking a node ticks its children
    /// the same way; a parent is ticked when all its children are, unticked when none are, and partly
    /// ticked (null) otherwise.
    /// </summary>
    public class TreeViewModel : INotifyPropertyChanged
    {
        bool? m_IsChecked = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public List<TreeViewModel> Children { get; set; } = new List<TreeViewModel>();
        public TreeViewModel Parent { get; set; }
        public object Tag { get; set; }
        public Disk disk { get; set; }
        public Volume volume { get; set; }

        public string Label
        {
            get
            {
                if (disk != null)
                    return string.Format("Disk {0} {1} {2}", disk.DiskNumber, disk.Model, Formaters.FormatSize((long)disk.Size));
                if (volume != null)
                    return string.Format("{0} {1} {2}", volume.MountPoint, volume.Label, Formaters.FormatSize((long)volume.Size));
                return "";
            }
        }

        public bool? IsChecked
        {
            get { return m_IsChecked; }
            set { SetIsChecked(value, true, true); }
        }

        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Returning on an unchanged value also ends the recursion between a child's update and
            // its parent's VerifyCheckState.
            if (value == m_IsChecked)
                return;

            m_IsChecked = value;

            // A partial (null) state is never pushed down, so children keep their own states.
            if (updateChildren && value.HasValue)
            {
                foreach (TreeViewModel child in Children)
                    child.SetIsChecked(value, true, false);
            }

            if (updateParent && Parent != null)
                Parent.VerifyCheckState();

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }

        void VerifyCheckState()
        {
            // With no children the state stays null, so such a parent becomes partly ticked.
            bool? state = null;
            for (int i = 0; i < Children.Count; i++)
            {
                if (i == 0)
                {
                    state = Children[i].IsChecked;
                }
                else if (state != Children[i].IsChecked)
                {
                    state = null;
                    break;
                }
            }
            // The computed state must not overwrite the children, but it is passed upward so
            // grandparents follow.
            SetIsChecked(state, false, true);
        }
    }
}
