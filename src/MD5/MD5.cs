using System;
using System.Security.Cryptography;

namespace MD5
{
    /// <summary>
    /// EventArgs class used when passing the data on which to calculate a hash.
    /// </summary>
    internal class MD5ChangingEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance of the MD5ChangingEventArgs class.</summary>
        public MD5ChangingEventArgs(byte[] data)
        {
            // The copy is a local and is dropped when the constructor returns; the event args keep
            // no reference to the data.
            var localCopy = new byte[data.Length];

            for (var i = 0; i < data.Length; i++)
            {
                localCopy[i] = data[i];
            }
        }

        /// <summary>Initializes a new instance of the MD5ChangingEventArgs class.</summary>
        public MD5ChangingEventArgs(string data)
        {
            // Each char is cast to one byte, keeping only its low 8 bits, so the copy has one byte
            // per char, not UTF-8.
            var localCopy = new byte[data.Length];

            for (var i = 0; i < data.Length; i++)
            {
                localCopy[i] = (byte)data[i];
            }
        }
    }

    /// <summary>
    /// EventArgs class used when passing the calculated hash together with the data.
    /// </summary>
    internal class MD5ChangedEventArgs : EventArgs
    {
        /// <summary>True fingerprint.</summary>
        public readonly string FingerPrint;

        /// <summary>Initializes a new instance of the MD5ChangedEventArgs class.</summary>
        public MD5ChangedEventArgs(byte[] data, string HashedValue)
        {
            var localCopy = new byte[data.Length];

            for (var i = 0; i < data.Length; i++)
            {
                localCopy[i] = data[i];
            }

            // FingerPrint is the only value this type exposes; the data copy is not kept.
            FingerPrint = HashedValue;
        }

        /// <summary>Initializes a new instance of the MD5ChangedEventArgs class.</summary>
        public MD5ChangedEventArgs(string data, string HashedValue)
        {
            var localCopy = new byte[data.Length];

            for (var i = 0; i < data.Length; i++)
            {
                localCopy[i] = (byte)data[i];
            }

            FingerPrint = HashedValue;
        }
    }
}
