/*
 * Holds the viewer-side data types for a remote session: the endpoint to reach, the display
 * options sent to the peer, and validated clipboard and cursor payloads received from it.
 * ViewerOptions checks its settings and encodes them as a numbered-field wire message, while the
 * received payloads are parsed from wire readers. Every constructor checks bounds and throws on
 * out-of-range input.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using QRCoder;
namespace SoldeLin.Compatibility;

public sealed class ViewerEndpoint
{
    public readonly RouteTable Routes;public readonly byte[] Root;public readonly int Index;
    public ViewerEndpoint(RouteTable routes,byte[] root,int index)
    {
        // The root must be exactly 32 bytes; it is cloned so later changes to the caller's array
        // do not alter the endpoint.
        if(routes is null||root is null||root.Length!=32||index<0){throw new ArgumentException("Viewer endpoint");}
        Routes=routes;Root=(byte[])root.Clone();Index=index;
    }
}

public sealed class ViewerOptions
{
    public const int DefaultFps=20;
    public int Quality=3,CustomQuality=35,Fps=DefaultFps;
    public bool AutomaticQuality=true,AutomaticFps=true,FollowCursor;
    public bool FollowWindow;
    public bool? LockAfter,Privacy,BlockInput;
    public int MaxAutoFps=20;
    public int VideoBitrateKbps=500;
    public bool Audio=true,Clipboard=true,ShowCursor=true;
    public VideoKind PreferredCodec=VideoKind.None;

    /// <summary>
    /// A shallow member-wise copy, so a viewer can modify its own options without changing the
    /// shared set.
    /// </summary>
    public ViewerOptions Copy()=>(ViewerOptions)MemberwiseClone();

    /// <summary>
    /// Throws ArgumentException on invalid settings before anything is encoded; automatic quality
    /// is sent as 0.
    /// </summary>
    public Wire.Writer Message(VideoCapabilities capabilities,bool viewOnly)
    {
        if(Quality is not (0 or 2 or 3 or 4)){throw new ArgumentException("Image quality");}
        if(Fps is<1 or>60||CustomQuality is<10 or>100){throw new ArgumentException("Image options bounds");}
        // A bitrate of 0 is allowed, otherwise it must be from 128 to 5000 kbps.
        if(MaxAutoFps is<1 or>60||VideoBitrateKbps is<0 or>5000||(VideoBitrateKbps>0&&VideoBitrateKbps<128)){throw new ArgumentException("Video budget bounds");}
        VideoCapabilities advertised=capabilities;
        if(PreferredCodec!=VideoKind.None)
        {
            if(!capabilities.Supports(PreferredCodec)){throw new ArgumentException("Unsupported decoder preference");}
            // A preferred codec must be one the local decoder supports; it is advertised together
            // with the full supported set.
            advertised=new VideoCapabilities(capabilities.Kinds,PreferredCodec);
        }
        int quality=AutomaticQuality?0:Quality;
        // Toggles are encoded as 1 or 2, but the mapping differs by field: audio and clipboard
        // send 1 when on, while cursor following, window following and view-only send 2 when on.
        var message=new Wire.Writer().Number(1,(uint)quality).Number(3,(uint)(ShowCursor?2:1)).Number(7,(uint)(Audio?1:2))
             .Number(8,(uint)(Clipboard?1:2)).Number(9,1).Message(10,advertised.Advertise()).Number(11,(uint)Fps).Number(12,(uint)(viewOnly?2:1))
             .Number(15,(uint)(FollowCursor?2:1)).Number(16,(uint)(FollowWindow?2:1)).Number(17,2)
             .Number(64,(uint)(Linux.ClipboardFilesManager.Available?1:2));
        // Custom quality goes in the upper bits; for example 35<<8 = 8960.
        if(quality==0){message.Number(6,(uint)(CustomQuality<<8));}
        message.Number(65,(uint)VideoBitrateKbps);
        // The three nullable settings are sent only when they have a value.
        if(LockAfter.HasValue){message.Number(2,(uint)(LockAfter.Value?2:1));}
        if(Privacy.HasValue){message.Number(4,(uint)(Privacy.Value?2:1));}
        if(BlockInput.HasValue){message.Number(5,(uint)(BlockInput.Value?2:1));}
        return message;
    }
}

public sealed class ClipboardPacket
{
    public readonly byte[] Data;public readonly bool Compressed;
    public ClipboardPacket(Wire.Reader value)
    {
        // The data field must appear exactly as the code checks through Unique before it is read.
        value.Unique(2,2);Data=value.Bytes(2);
        // Field 5 must be zero and the text may not exceed 1 MiB.
        if(Data.Length>1048576||value.Number(5)!=0){throw new InvalidDataException("Text clipboard bounds or format");}
        Compressed=value.Number(1)!=0;
    }
}
public sealed class RemoteCursor
{
    public readonly ulong Id;public readonly int X,Y,Width,Height;public readonly byte[] Colors;
    internal RemoteCursor(Wire.Reader value)
    {
        Id=value.Number(1);X=value.Signed(2);Y=value.Signed(3);
        ulong w=value.Number(4),h=value.Number(5);
        if(w<1||h<1||w>1024||h>1024){throw new InvalidDataException("Cursor bounds");}
        Width=(int)w;Height=(int)h;
        // The hotspot must lie inside the image: 0 ≤ X < Width and 0 ≤ Y < Height.
        if(X<0||Y<0||X>=Width||Y>=Height){throw new InvalidDataException("Cursor hotspot");}
        Colors=value.Bytes(6);
        // The 4194304-byte limit equals 1024 × 1024 × 4, the largest size the dimension checks
        // allow at four bytes per pixel.
        if(Colors.Length<1||Colors.Length>4194304){throw new InvalidDataException("Cursor image limit");}
    }
}
