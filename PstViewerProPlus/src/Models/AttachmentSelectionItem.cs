/*
 * Wraps one attachment record with a selection flag that raises a change notification, so a bound
 * list can show one checkbox per attachment while the record itself stays unchanged.
 */
using PstViewer.Domain;
using System.ComponentModel;

namespace PstViewer.Models
{
    public sealed class AttachmentSelectionItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public AttachmentSelectionItem(AttachmentRecord attachment)
        {
            Attachment = attachment;
        }

        public AttachmentRecord Attachment { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returning early on an unchanged value keeps a two-way binding from raising a
                // change event for a write that alters nothing.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
