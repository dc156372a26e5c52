// Stand-in for LibVLCSharp.WinForms (not served): the VideoView control that hands its window to
// the real LibVLCSharp 3.8.5 MediaPlayer, which draws the video into it (an X11 window under Mono).
using System;
using System.ComponentModel;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms
{
    public class VideoView : Control, ISupportInitialize
    {
        private MediaPlayer _mediaPlayer;

        public MediaPlayer MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                if (ReferenceEquals(_mediaPlayer, value))
                    return;
                Detach();
                _mediaPlayer = value;
                Attach();
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit() => Attach();

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Attach();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Detach();
            base.OnHandleDestroyed(e);
        }

        private void Attach()
        {
            if (_mediaPlayer == null || !IsHandleCreated)
                return;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                _mediaPlayer.Hwnd = Handle;
            else
                _mediaPlayer.XWindow = (uint)Handle.ToInt64();
        }

        private void Detach()
        {
            if (_mediaPlayer == null)
                return;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                _mediaPlayer.Hwnd = IntPtr.Zero;
            else
                _mediaPlayer.XWindow = 0;
        }
    }
}
