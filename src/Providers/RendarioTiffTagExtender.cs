namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Providers
{
    using System;
    using BitMiracle.LibTiff.Classic;

    /// <summary>
    /// While it lives, LibTiff knows the two private text tags that hold the acquisition metadata
    /// (34682 as INI text, 34683 as XML), so they are read and written like its own tags.
    /// </summary>
    public sealed class RendarioTiffTagExtender : IDisposable
    {
        private static readonly object Locker = new object();
        private readonly Tiff.TiffExtendProc previous;

        public RendarioTiffTagExtender()
        {
            System.Threading.Monitor.Enter(Locker);
            previous = Tiff.SetTagExtender(Extend);
        }

        private void Extend(Tiff tiff)
        {
            tiff.MergeFieldInfo(new[]
            {
                new TiffFieldInfo((TiffTag)34682, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "RendarioIniMetadata"),
                new TiffFieldInfo((TiffTag)34683, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "RendarioXmlMetadata")
            }, 2);
            previous?.Invoke(tiff);
        }

        public void Dispose()
        {
            Tiff.SetTagExtender(previous);
            System.Threading.Monitor.Exit(Locker);
        }
    }
}
