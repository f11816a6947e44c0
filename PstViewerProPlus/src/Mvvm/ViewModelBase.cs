/*
 * Base for view models: it raises property change notifications and tracks one cancellable
 * operation at a time through a busy flag and an error message. A caller takes a token from
 * BeginOperation, hands the same token to EndOperation when done and reports failures through
 * SetError; starting a new operation cancels the one before it. HasError is computed from
 * ErrorMessage, so every place that changes the message raises HasError by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PstViewer.Mvvm
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private bool _isBusy;
        private string _errorMessage;
        private CancellationTokenSource _operationCancellation;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsBusy
        {
            get => _isBusy;
            protected set => SetProperty(ref _isBusy, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            protected set => SetProperty(ref _errorMessage, value);
        }

        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An unchanged value returns false and raises nothing, so a caller can use the result
            // to decide whether dependent work is needed.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected CancellationToken BeginOperation()
        {
            // Cancelling first means at most one operation runs uncancelled; the earlier caller
            // sees its token cancelled and its later EndOperation call no longer matches.
            CancelOperation();
            _operationCancellation = new CancellationTokenSource();
            IsBusy = true;
            ErrorMessage = null;
            RaisePropertyChanged(nameof(HasError));
            return _operationCancellation.Token;
        }

        /// <summary>
        /// Ends the operation that the token came from; an operation that a newer one has
        /// replaced leaves the newer one busy and cancellable.
        /// </summary>
        protected void EndOperation(CancellationToken operation)
        {
            if (_operationCancellation == null || _operationCancellation.Token != operation) return;
            IsBusy = false;
            _operationCancellation?.Dispose();
            _operationCancellation = null;
        }

        public void CancelOperation()
        {
            _operationCancellation?.Cancel();
        }

        protected void SetError(Exception exception)
        {
            // A null exception still gives a non-empty message, so HasError becomes true either
            // way.
            ErrorMessage = exception?.Message ?? "An unexpected error occurred.";
            RaisePropertyChanged(nameof(HasError));
        }

        public virtual void Dispose()
        {
            CancelOperation();
            _operationCancellation?.Dispose();
            _operationCancellation = null;
        }
    }
}
