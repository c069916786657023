/*
 * Plays the bundled "barcodeok.mp3" or "error.mp3" asset. Each call creates its own MediaPlayer,
 * which starts on Prepared and releases itself on Completion, so overlapping calls play side by
 * side. Both methods return true whenever no exception is thrown.
 */
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Media;
using Android.OS;
using teltaRia.Core.Data;

namespace teltaRia.Droid.Dependency
{
    public class AudioSound : IAudio
    {
        private MediaPlayer _mediaPlayer;

        public AudioSound()
        {

        }

        public bool PlayAudio()
        {
            MediaPlayer player = new MediaPlayer();
            AssetFileDescriptor afd = Application.Context.Assets.OpenFd("barcodeok.mp3");
            player.Completion += (s, e) => player.Release();
            player.Prepared += (s, e) =>
            {
                player.Start();
            };
            // StartOffset and Length select the asset's slice of the package file that the
            // descriptor points into.
            player.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.Length);
            player.Prepare();
            afd.Close();

            return true;
        }

        public bool PlayAudioError()
        {
            MediaPlayer player = new MediaPlayer();
            AssetFileDescriptor afd = Application.Context.Assets.OpenFd("error.mp3");
            player.Completion += (s, e) => player.Release();
            player.Prepared += (s, e) =>
            {
                player.Start();
            };
            player.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.Length);
            player.Prepare();
            afd.Close();
            return true;
        }
    }
}
