// SKELETON: compile-only placeholders for the Windows Runtime stand-in (issue 4).
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }
    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);
    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        TResult GetResults();
    }
    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        TResult GetResults();
    }
    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    using Windows.Foundation;
    public interface IBuffer { }
    public interface IOutputStream { }
    public interface IRandomAccessStream { }
    public sealed class InMemoryRandomAccessStream : IRandomAccessStream, IDisposable
    {
        public IOutputStream GetOutputStreamAt(ulong position) { throw new NotImplementedException(); }
        public void Seek(ulong position) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
    public sealed class DataWriter : IDisposable
    {
        public DataWriter() { }
        public DataWriter(IOutputStream outputStream) { }
        public void WriteBytes(byte[] value) { throw new NotImplementedException(); }
        public IBuffer DetachBuffer() { throw new NotImplementedException(); }
        public IOutputStream DetachStream() { throw new NotImplementedException(); }
        public IAsyncOperation<uint> StoreAsync() { throw new NotImplementedException(); }
        public IAsyncOperation<bool> FlushAsync() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Storage.Streams;
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied, Ignore }
    public enum BitmapInterpolationMode { Fant }
    public enum ExifOrientationMode { RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }
    public sealed class SoftwareBitmap : IDisposable
    {
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }
    public sealed class PixelDataProvider
    {
        public byte[] DetachPixelData() { throw new NotImplementedException(); }
    }
    public sealed class BitmapDecoder
    {
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) { throw new NotImplementedException(); }
        public uint PixelWidth { get { throw new NotImplementedException(); } }
        public uint PixelHeight { get { throw new NotImplementedException(); } }
        public uint OrientedPixelWidth { get { throw new NotImplementedException(); } }
        public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) { throw new NotImplementedException(); }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;
    public sealed class OcrEngine
    {
        public static bool IsLanguageSupported(Language language) { return false; }
        public static OcrEngine TryCreateFromLanguage(Language language) { return null; }
        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get { return new Language[0]; } }
        public static OcrEngine TryCreateFromUserProfileLanguages() { return null; }
        public Language RecognizerLanguage { get { throw new NotImplementedException(); } }
        public static uint MaxImageDimension { get { return 10000; } }
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) { throw new NotImplementedException(); }
    }
    public sealed class OcrResult
    {
        public double? TextAngle { get; private set; }
        public IReadOnlyList<OcrLine> Lines { get; private set; }
    }
    public sealed class OcrLine
    {
        public IReadOnlyList<OcrWord> Words { get; private set; }
    }
    public sealed class OcrWord
    {
        public string Text { get; private set; }
        public Rect BoundingRect { get; private set; }
    }
}
