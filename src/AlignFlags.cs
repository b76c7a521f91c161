/*
 * Bit flags for horizontal and vertical alignment, fill with or without keeping the aspect ratio,
 * text wrapping and mirroring; each value is a single bit, so they combine with |.
 */
using System;
using Microsoft.Xna.Framework;

namespace At
{

	[Flags]
	public enum AlignFlags
	{
        None	        = 0,
        Left	        = 0x0001,
        Right	        = 0x0002,
        HCenter	        = 0x0004,
        Top	            = 0x0008,
        Bottom	        = 0x0010,
        VCenter	        = 0x0020,
        FillKeepRatio	= 0x0040,
        Fill	        = 0x0080,
        WrapText	    = 0x0100,
        HMirror	        = 0x0200,
        VMirror	        = 0x0400,
	}

}
