/*
 * Pairs a stream with its file name and is disposable.
 */
using System;
using System.IO;

namespace Common.Interfaces
{
    public interface IFileHandle : IDisposable
    {
        string Filename { get; }
        Stream Stream { get; }
    }
}
