/*
 * Wraps one Account for display. It offers read-only pass-through properties, an issuer and a name
 * derived from "issuer:name" labels, and bindable CurrentCode, IsDropTarget and SecretDisplay
 * properties that raise PropertyChanged through SetField. ToAccount turns it back into a separate
 * Account.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZalmeVex.Models;

namespace ZalmeVex.ViewModels
{
    public class AccountViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The mask has a fixed length, so it does not reveal how long the secret is.
        /// </summary>
        private const string SecretMask = "••••••••••••••••";

        private readonly Account _account;
        private string _currentCode = string.Empty;
        private bool _isDropTarget;
        private string _secretDisplay = string.Empty;

        public AccountViewModel(Account account)
        {
            _account = account;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Label => _account.Label;
        public string Issuer => _account.Issuer;
        public string Secret => _account.Secret;
        public int Digits => _account.Digits;
        public int Period => _account.Period;
        public string Algorithm => _account.Algorithm;

        /// <summary>
        /// When Issuer is blank, the label text before the first colon is used: "Mail:bob" gives
        /// "Mail". A colon at index 0, or no colon at all, returns the whole label.
        /// </summary>
        public string DisplayIssuer
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Issuer))
                {
                    return Issuer;
                }

                var separator = Label.IndexOf(':');
                return separator > 0 ? Label[..separator].Trim() : Label;
            }
        }

        /// <summary>
        /// The text after the first colon, trimmed: "Mail: bob" and ":bob" both give "bob"; a label
        /// without a colon is returned whole.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var separator = Label.IndexOf(':');
                return separator >= 0 ? Label[(separator + 1)..].Trim() : Label;
            }
        }

        public string CurrentCode
        {
            get => _currentCode;
            set => SetField(ref _currentCode, value);
        }

        public bool IsDropTarget
        {
            get => _isDropTarget;
            set => SetField(ref _isDropTarget, value);
        }

        public string SecretDisplay
        {
            get => _secretDisplay;
            private set => SetField(ref _secretDisplay, value);
        }

        /// <summary>
        /// PropertyChanged is raised only when the shown text actually changes.
        /// </summary>
        public void UpdateSecretDisplay(bool mask)
        {
            SecretDisplay = mask ? SecretMask : Secret;
        }

        /// <summary>
        /// A new instance with the same Id; CurrentCode, the drop state and the display text are
        /// not part of the model.
        /// </summary>
        public Account ToAccount()
        {
            return new Account
            {
                Id = _account.Id,
                Label = Label,
                Issuer = Issuer,
                Secret = Secret,
                Digits = Digits,
                Period = Period,
                Algorithm = Algorithm
            };
        }

        /// <summary>
        /// Equal values return early, so bindings get no redundant notifications; CallerMemberName
        /// supplies the calling property's name.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
