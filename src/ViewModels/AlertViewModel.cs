using System;
using System.Media;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Bradenix.Models;
using Settings = Bradenix.Properties.Settings;

namespace Bradenix.ViewModels
{
    /// <summary>
    /// One received alert, shown in its own AlertWindow with an alarm sound until it is answered,
    /// clicked or closed.
    /// </summary>
    public class AlertViewModel : ViewModelBase
    {
        private const string AlarmSoundResourceName = "Bradenix.Assets.alarm.wav";

        private MessageModel _message;
        /// <summary>
        /// Typed object so that this class loads where WPF is absent; it always holds a BitmapImage.
        /// </summary>
        private object _image;
        private bool? _isOk;
        private SoundPlayer _soundPlayer;

        /// <summary>
        /// Raised once the alert is silenced, with its message.
        /// </summary>
        public event EventHandler<MessageModel> AlertSilenced;

        public MessageModel Message
        {
            get { return _message; }
            set { SetValue(ref _message, value); }
        }

        /// <summary>
        /// The first attachment as an image, or null.
        /// </summary>
        public BitmapImage Image
        {
            get { return (BitmapImage)_image; }
            set { SetValue(ref _image, value); }
        }

        /// <summary>
        /// Answers the alert: true acknowledges, false declines.
        /// </summary>
        public ICommand RespondCommand { get; set; }

        /// <summary>
        /// Null until answered, then whether the alert was acknowledged.
        /// </summary>
        public bool? IsOk
        {
            get { return _isOk; }
            set { SetValue(ref _isOk, value); }
        }

        public bool IsSilenced { get; private set; }

        public bool ShouldPlayAlarmSound => Settings.Default.AlertSoundEnabled && !IsSilenced;

        /// <summary>
        /// Reverts an answer that did not reach the server.
        /// </summary>
        public void SetUnacknowledged()
        {
            IsOk = null;
        }

        /// <summary>
        /// Stops the sound and tells the listeners that this alert no longer needs attention.
        /// </summary>
        public void Silence()
        {
            IsSilenced = true;
            StopAlarmSound();
            AlertSilenced?.Invoke(this, Message);
        }

        public void PlayAlarmSound()
        {
            if (_soundPlayer == null)
            {
                _soundPlayer = new SoundPlayer(Assembly.GetExecutingAssembly().GetManifestResourceStream(AlarmSoundResourceName));
            }
            _soundPlayer.PlayLooping();
        }

        public void StopAlarmSound()
        {
            _soundPlayer?.Stop();
        }
    }
}
