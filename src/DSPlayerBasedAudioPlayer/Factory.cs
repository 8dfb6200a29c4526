/*
 * Exposes a single shared factory that hands out a new DirectShow-backed audio player on each
 * CreateAudioPlayer call. The instance is built lazily on the first read of Instance, and Lazy's
 * default thread-safe mode ensures it is created only once.
 */
using System;
using System.Runtime.CompilerServices;
using AudioPlayerContract;
using AudioPlayerImpl;

namespace DSPlayerBasedAudioPlayer
{
    public sealed class Factory : IFactory
    {
        private static readonly Lazy<Factory> lazyInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Factory()
        {
        }

        public static IFactory Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return lazyInstance.Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IAudioPlayer CreateAudioPlayer()
        {
            // Each call returns a separate player with its own core player, which the caller must
            // dispose.
            return new DirectShowAudioPlayer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        // ReSharper disable once ArrangeTypeMemberModifiers
        static Factory()
        {
            lazyInstance = new Lazy<Factory>(() => new Factory());
        }
    }
}
