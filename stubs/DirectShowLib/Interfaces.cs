// DirectShow の代用品 (スタブ) です。呼び出し側が使うメンバーだけのインターフェイスです。
using System;

namespace DirectShowLib
{
    /// <summary>
    /// Unlike DirectShowLib, whose interfaces carry ComImport and Guid attributes and map onto COM
    /// objects, these are plain .NET interfaces that no COM filter implements.
    /// </summary>
    public interface IBaseFilter
    {
    }

    public interface IPin
    {
        int ConnectedTo(out IPin ppPin);
        int Disconnect();
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int RemoveFilter(IBaseFilter pFilter);
        int RenderFile(string lpcwstrFile, string lpcwstrPlayList);
        int Connect(IPin ppinOut, IPin ppinIn);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
    }

    public interface IMediaSample
    {
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType pmt);
        int GetConnectedMediaType(AMMediaType pmt);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IMediaPosition
    {
        int get_StopTime(out double pllTime);
        int get_CurrentPosition(out double pllTime);
        int put_CurrentPosition(double llTime);
    }

    public interface IMediaEventEx
    {
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr Owner);
        int put_WindowStyle(WindowStyle WindowStyle);
        int put_Visible(OABool Visible);
        int SetWindowPosition(int Left, int Top, int Width, int Height);
    }
}
