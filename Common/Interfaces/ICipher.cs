/*
 * Defines a key exchange and block encryption; each key step exists both with a callback that
 * carries an Exception and as a direct call.
 */
using System;

namespace Common.Interfaces
{
    public interface ICipher
    {
        void GetKeys(Action<int, Exception> callback);
        void CalcComKey(int uByteSeed, int lByteSeed, int tunerId, Action<int, Exception> callback);
        void SenderEncryptionKey(int interim, Action<Exception> callback);
        void SecureRead(int readId, Action<byte[], Exception> callback);
        int GetKeys();
        int CalcComKey(int uByteSeed, int lByteSeed, int tunerId);
        void SenderEncryptionKey(int interim);
        byte[] SecureRead(int readId);
        void Synchronize();
        /// <summary>
        /// Encrypt and Decrypt take their arguments in the same order: source buffer and offset,
        /// then destination buffer and offset, then a block count.
        /// </summary>
        void Encrypt(byte[] decrypted, int dOffset, byte[] encrypted, int eOffset, int blocks);
        void Decrypt(byte[] encrypted, int eOffset, byte[] decrypted, int dOffset, int blocks);
    }
}
