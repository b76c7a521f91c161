/*
 * Loads a bitmap font from a binary glyph file and its texture, then lays text out into per-glyph
 * sprites that it hands to caller callbacks. The constructor reads the metrics, a
 * character-to-glyph translation table and per-glyph texture rectangles. It then builds 64 extra
 * button glyphs for codes 0xF000 to 0xF03F from an 8 by 8 grid in a separate texture. WriteText
 * splits the text into TextLine records, either word-wrapped or split on newlines, places them
 * vertically and horizontally in the option box, and finally walks each line emitting one sprite
 * per glyph. GetGlyph is the one lookup both measuring and drawing use, so the two agree.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace At
{

public class AtgFont
{
	public float LineSpacing; // relative to font height
	public float FontHeight; // relative to texture pixels
	public float TopPadding;
	public float BottomPadding;
	public uint MaxGlyph;
	public uint NumGlyphs; // number of glyphs in the font technically
	/// <summary>
	/// Indexed by character code from 0 to MaxGlyph; each entry is a glyph index stored as a char
	/// and used directly to index Glyphs.
	/// </summary>
	private char[] TransTable; // code -> glyph index
	private Glyph[] Glyphs;
    /// <summary>
    /// Always 64 entries, one per code from 0xF000; they are built in the constructor, not read
    /// from the file.
    /// </summary>
    private Glyph[] SpecialGlyphs;
  public Texture2D Texture; // material
  public Texture2D TextureSpecialChars;
  public Texture2D TextureSpecialCharsPressed;

  private delegate uint DgReadDword();
	private delegate ushort DgReadWord();
	private delegate short DgReadShort();
	private delegate char DgReadWChar();
	private delegate float DgReadFloat();

	private delegate void DgGetData();
	
	/// <summary>
	/// Codes 0xF000 to 0xF03F resolve to special glyphs first; any other code above MaxGlyph falls
	/// back to glyph 0, e.g. with MaxGlyph 255 the code 0x0101 draws as glyph 0.
	/// </summary>
	private Glyph GetGlyph(char c)
	{
        if(c >= 0xF000 && c < 0xF000 + 64)
        {
            return SpecialGlyphs[c - 0xF000];
        }

		return Glyphs[c > MaxGlyph? 0 : TransTable[c]];
	}
	
    /// <summary>
    /// Rows in font-texture units: Top and Bottom size and place the special glyphs, while Top2
    /// shifts every laid-out line up and shortens DisplayLineSpacing.
    /// </summary>
    public short FontGraphicsBottom;
    public short FontGraphicsTop;
    public short FontGraphicsTop2;
    public short SpecialCharGrow;
    /// <summary>
    /// Set in the constructor to LineSpacing minus FontGraphicsTop2; it is the vertical step
    /// between laid-out lines before ScaleY is applied.
    /// </summary>
    public float DisplayLineSpacing;
    public AtgFont(AtGame game, string name, short btm, short top, short top2,short special_char_grow)
	{
        	FontGraphicsBottom = btm;
	        FontGraphicsTop = top;
	        FontGraphicsTop2 = top2;
            SpecialCharGrow = special_char_grow;

            using FileStream fs = new FileStream("Content/Font/" + name + ".abc", FileMode.Open, FileAccess.Read);


            // A 4-byte scratch buffer shared by all the read helpers below; each helper fills it
            // and converts it at once, so the reads must stay strictly sequential. BitConverter
            // reads the bytes in the machine's byte order.
            byte[] tmp = new byte[4];
            DgGetData Read2 = delegate ()
            {
                fs.Read(tmp, 0, 2);
            };
            DgGetData Read4 = delegate ()
            {
                fs.Read(tmp, 0, 4);
            };

            DgReadDword ReadDword = delegate ()
                {
                    Read4();
                    return BitConverter.ToUInt32(tmp, 0);
                };
                DgReadFloat ReadFloat = delegate ()
                {
                    Read4();
                    return BitConverter.ToSingle(tmp, 0);
                };
                DgReadWord ReadWord = delegate ()
                {
                    Read2();
                    return BitConverter.ToUInt16(tmp, 0);
                };
                DgReadWChar ReadWChar = delegate ()
                {
                    Read2();
                    return BitConverter.ToChar(tmp, 0);
                };
                DgReadShort ReadShort = delegate ()
                {
                    Read2();
                    return BitConverter.ToInt16(tmp, 0);
                };

				// The file layout is version (must be 5), four float metrics, MaxGlyph, MaxGlyph+1
				// translation chars, the glyph count, then 16 bytes per glyph; the reads below
				// must follow exactly this order.
				if(ReadDword() != 5)
                {
					throw new InvalidOperationException("bad font version");
                }
				
				FontHeight = ReadFloat();

				TopPadding = ReadFloat();
				BottomPadding = ReadFloat();
				LineSpacing = ReadFloat();
                

				MaxGlyph = ReadWord();
				// The table is one longer than MaxGlyph, so every code from 0 to MaxGlyph
				// inclusive has an entry, matching the c > MaxGlyph guard in GetGlyph.
				TransTable = new char[MaxGlyph + 1];
				for(int i = 0; i <= MaxGlyph; i++)
				{
                    TransTable[i] = ReadWChar();
				}
                
				// The texture must be loaded before the glyph records, because their pixel
				// coordinates are divided by its size; e.g. on a 512-pixel-wide texture a u of 128
				// becomes 0.25.
				Texture = game.Content.Load<Texture2D>("Font/" + name);
				
				NumGlyphs = ReadDword();
				Glyphs = new Glyph[NumGlyphs];
				float u_s = 1.0f / Texture.Width;
				float v_s = 1.0f / Texture.Height;
				for(uint i = 0; i < NumGlyphs; i++)
				{
					Glyphs[i] = new Glyph();
                    Glyphs[i].Special = false;
					Glyphs[i].u0 = ReadWord() * u_s;
					Glyphs[i].v0 = ReadWord() * v_s;
					Glyphs[i].u1 = ReadWord() * u_s;
					Glyphs[i].v1 = ReadWord() * v_s;
					Glyphs[i].Offset = ReadShort();
					Glyphs[i].Width = ReadShort();
					Glyphs[i].Advance = ReadShort();
					Glyphs[i].Mask = ReadWord();
				}

                // Button icons sit in 64-pixel cells, 8 per row; u_s and v_s are reused with this
                // texture's size.
                TextureSpecialChars = game.Content.Load<Texture2D>("Menu/buttons");
                TextureSpecialCharsPressed = game.Content.Load<Texture2D>("Menu/buttons_pressed");
                u_s = 1.0f / TextureSpecialChars.Width;
                v_s = 1.0f / TextureSpecialChars.Height;

                // Special glyphs are square: the glyph band height plus SpecialCharGrow on both
                // sides; e.g. bottom 30, top 6 and grow 4 give 32.
                short special_char_size = (short)(FontGraphicsBottom - FontGraphicsTop + 2*SpecialCharGrow);
                DisplayLineSpacing = LineSpacing - FontGraphicsTop2;

                SpecialGlyphs = new Glyph[64];
                for (int i = 0; i < 64; i++)
                {
                    SpecialGlyphs[i] = new Glyph();
                    SpecialGlyphs[i].Special = true;
                    SpecialGlyphs[i].Offset = 0;
                    SpecialGlyphs[i].Advance = special_char_size;
                    SpecialGlyphs[i].Mask = 0;
                    SpecialGlyphs[i].Width = special_char_size;

                    // Cell i sits at column i % 8 and row i / 8; e.g. i = 10 gives column 2, row
                    // 1, so pixels 128..192 across and 64..128 down.
                    int x = i % 8;
                    int y = i / 8;

                    SpecialGlyphs[i].u0 = (x * 64) * u_s;
                    SpecialGlyphs[i].v0 = (y * 64) * v_s;
                    SpecialGlyphs[i].u1 = (x*64 + 64) *u_s;
                    SpecialGlyphs[i].v1 = (y*64 + 64) * v_s;
                }
  }
	
	public Vector2 MeasureString(string str)
	{
		Vector2 result = new Vector2();
		result.X = 0;
		result.Y = 0;
		
		return result;
	}

	private bool TextWrapIsWs(char ch)
	{
		return char.IsWhiteSpace(ch);
	}
	
	/// <summary>
	/// Lays the text out inside opt's box and reports each glyph through out_sprite, or through
	/// out_special_sprite for codes 0xF000 to 0xF03F; nothing is emitted for null or empty text.
	/// </summary>
	public void WriteText(WriteOpt opt, EmitSprite out_sprite, EmitSpecialSprite out_special_sprite)
	{
    float u_s = 1.0f / Texture.Width;
		float v_s = 1.0f / Texture.Height;
    
    
    WriteOpt.Flag flags = opt.Flags;

    // The box moves up by the scaled FontGraphicsTop2 and by the unscaled TopPadding, so glyph
    // cells start above opt.Top by these amounts.
    float glyph_top_shift = -opt.ScaleY * FontGraphicsTop2;

    float left = opt.Left;
    float right = opt.Right;
    float top = opt.Top + glyph_top_shift;
    float bottom = opt.Bottom + glyph_top_shift;
    string text = opt.Text;

    if (string.IsNullOrEmpty(text))
    {
        return;
    }

    top -= TopPadding;
    bottom -= TopPadding;

    float width = right - left;
    float height = bottom - top;

    // The scaled width of one inter-word space; wrap mode adds it for every space it inserts, and
    // fill alignment uses it for its last-line threshold.
    Glyph space_glyph = GetGlyph(' ');
    float base_space = (space_glyph.Offset + space_glyph.Advance) * opt.ScaleX;
    List<TextLine> lines = new List<TextLine>();
    // In wrap mode any run of whitespace, newlines included, collapses into one space, and lines
    // break only between words.
    if ((flags & WriteOpt.Flag.WrapText) != 0)
    {
        TextLine line = new TextLine();
        lines.Add(line);
        line.Height = FontHeight;
        line.Width = 0;
        line.NumSpaces = 0;
        line.ExtraSpace = 0;
        line.Text = new List<char>();

        int i = 0;
        while (i < text.Length)
        {
            // skip spaces
            while (i < text.Length && TextWrapIsWs(text[i]))
                i++;

            if (i >= text.Length)
                break;

            // find word end
            int word_start = i;
            while (i < text.Length && !TextWrapIsWs(text[i]))
                i++;

            // figure out word width
            int word_length = i - word_start;
            float word_width = 0;
            for (int j = 0; j < word_length;j++ )
            {
                Glyph g = GetGlyph(text[j + word_start]);
                word_width += g.Offset + g.Advance;
            }
            word_width *= opt.ScaleX;


            // word wrap: try to add to the previous word
            if (line.Width > 0 && line.Width + base_space + word_width > width)
            {
                line = new TextLine();
                lines.Add(line);
                line.Height = FontHeight * opt.ScaleY;
                line.Width = 0;
                line.NumSpaces = 0;
                line.ExtraSpace = 0;
                line.Text = new List<char>();
            }

            // add a space
            if (line.Width > 0)
            {
                line.Width += base_space;
                line.Text.Add(' ');
                line.NumSpaces++;
            }

            // add the word now
            line.Width += word_width;
            for (int j = 0; j < word_length; j++)
                line.Text.Add(text[word_start + j]);
        }
    }
    else
    {
        // Without wrapping there are no inserted spaces to stretch, so fill is dropped and such
        // lines take the left placement unless right or center is also set.
        flags &= (~WriteOpt.Flag.HAlignFill);
        
        TextLine line = new TextLine();
        lines.Add(line);
        line.Height = FontHeight;
        line.Width = 0;
        line.Text = new List<char>();
        line.NumSpaces = 0;
        line.ExtraSpace = 0;

        int i = 0;
        while (i < text.Length)
        {
            // A '\r' is dropped and a '\n' ends the current line; every other character, spaces
            // included, counts toward the width.
            char ch = text[i++];
            if (ch == '\r') continue;
            if (ch == '\n')
            {
                // Widths add up in unscaled font units and are scaled once per finished line, here
                // and again after the loop.
                line.Width *= opt.ScaleX;
                line.Height *= opt.ScaleY;
                line = new TextLine();
                line.Text = new List<char>();
                lines.Add(line);
                line.Height = FontHeight;
                line.Width = 0;
                line.NumSpaces = 0;
                line.ExtraSpace = 0;
                continue;
            }

            Glyph g = GetGlyph(ch);
            line.Width += g.Offset + g.Advance;
            line.Text.Add(ch);
        }
        line.Width *= opt.ScaleX;
        line.Height *= opt.ScaleY;
    }

    // positioning: vertical

    float line_spacing = DisplayLineSpacing * lines.Count * opt.ScaleY * 1;
    float start_y;
    // VAlignBottom is checked before VAlignCenter, so it wins when both are set; VAlignTop has no
    // branch of its own and gets the same top placement as no flag.
    if((flags & WriteOpt.Flag.VAlignBottom) != 0)
    {
      start_y = bottom - line_spacing;
    }
    else if((flags & WriteOpt.Flag.VAlignCenter) != 0)
    {
      start_y = top + (height - line_spacing) / 2;
    }
    else
    {
      start_y = top;
    }

    float curr_y = start_y;
    for (int i = 0; i < lines.Count; i++)
    {
      TextLine line = lines[i];
      line.Y = curr_y;
      curr_y += DisplayLineSpacing * opt.ScaleY;

      // The priority is right, then center, then fill; HAlignLeft, like no flag at all, lands in
      // the final left branch.
      if((flags & WriteOpt.Flag.HAlignRight) != 0)
      {
        line.X = right - line.Width;
      }
      else if((flags & WriteOpt.Flag.HAlignCenter) != 0)
      {
        line.X = left + (width - line.Width)/2;
      }
      else if ((flags & WriteOpt.Flag.HAlignFill) != 0)
      {
        line.X = left;
        // The leftover width is shared among the line's spaces and added after each one when
        // drawing; e.g. 40 spare over 4 spaces adds 10 to each. On the last line the stretch is
        // dropped if it would exceed three normal spaces.
        line.ExtraSpace = (width - line.Width) / line.NumSpaces;
        if(i == lines.Count-1 && line.ExtraSpace > base_space * 3)
        {
          //last line
          line.ExtraSpace = 0.0f;
        }
      }
      else
      {
        line.X = left;
      }
    }

    for (int li = 0; li < lines.Count; li++)
    {
      TextLine line = lines[li];
      float x = line.X;
      float y = line.Y;

      for (int i = 0; i < line.Text.Count; i++)
      {
		    char ch = line.Text[i];
        if(ch == '\n') continue;
        if(ch == '\r') continue;

        Glyph g = GetGlyph(ch);
        float offset = opt.ScaleX * g.Offset;
        float advance = opt.ScaleX * g.Advance;
        float glyph_width = opt.ScaleX * g.Width;
        float glyph_height = opt.ScaleY * FontHeight;
        // hack: add extra space
        if(ch == ' ')
        {
          advance += line.ExtraSpace;
        }

        // Each glyph moves right by its scaled Offset before drawing and by its Advance after,
        // matching the Offset + Advance sum used when measuring.
        x += offset;

        if (g.Special)
        {
            // special chars are larger than normal font but we want to display them inline and aligned with the line
            float special_bottom = opt.ScaleY * (FontGraphicsBottom + SpecialCharGrow);
            // The special box runs from FontGraphicsTop - grow to FontGraphicsBottom + grow,
            // scaled, so its height equals special_char_size from the constructor.
            float special_top = opt.ScaleY * (FontGraphicsTop - SpecialCharGrow);
            out_special_sprite(TextureSpecialChars, ch, x, x + glyph_width,
                                y + special_top,
                                y + special_bottom, g.u0, g.u1, g.v0, g.v1);
        }
        else
        {
            // A normal glyph covers the full FontHeight cell from the line's y; the arguments go
            // as x0, x1, y0, y1 and then u0, u1, v0, v1.
            out_sprite(Texture, x, x + glyph_width, y, y + glyph_height, g.u0, g.u1, g.v0, g.v1);
        }

        x += advance;
      }
    }
  }
  /// <summary>
  /// A layout request for WriteText: the box edges, the text, a scale per axis and the alignment
  /// flags.
  /// </summary>
  public class WriteOpt
  {
    /// <summary>
    /// These bit values are separate from AlignFlags; WriteText tests only WrapText, HAlignFill,
    /// VAlignBottom, VAlignCenter, HAlignRight and HAlignCenter.
    /// </summary>
    [Flags]
    public enum Flag
    {
      WrapText = 1,
      HAlignFill = 2,
      VAlignBottom = 4,
      VAlignCenter = 8,
      VAlignTop = 16,
      HAlignRight = 32,
      HAlignCenter = 64,
      HAlignLeft = 128
    };
    public float ScaleX;
    public float ScaleY;
    public Flag Flags;
    public float Left, Top, Right, Bottom;
    public string Text;

    /// <summary>
    /// The defaults are a centered placeholder text at scale 1 in a 1920 by 1080 box.
    /// </summary>
    public WriteOpt()
    {
      ScaleX = ScaleY = 1.0f;
      Flags = Flag.VAlignCenter | Flag.HAlignCenter;
      Text = "...";
      Left = Top = 0;
      Right = 1920;
      Bottom = 1080;
    }
  }
  /// <summary>
  /// u and v are normalized texture coordinates; Offset, Width and Advance are unscaled font units
  /// that WriteText multiplies by ScaleX, and Special marks glyphs drawn from the button texture.
  /// </summary>
  public class Glyph
	{
        public float u0;
        public float u1;
        public float v0;
        public float v1;
        public short Offset;
        public short Width;
        public short Advance;
        public ushort Mask;
        public bool Special;
	}
    /// <summary>
    /// Receives the texture, screen-space x0, x1, y0, y1 and texture u0, u1, v0, v1; the special
    /// variant also receives the character code.
    /// </summary>
    public delegate void EmitSprite(Texture2D tex, float x0, float x1, float y0, float y1, float u0, float u1, float v0, float v1);
    public delegate void EmitSpecialSprite(Texture2D tex, char code, float x0, float x1, float y0, float y1, float u0, float u1, float v0, float v1);
	/// <summary>
	/// One laid-out line: its position, set during alignment, its scaled width, the number of
	/// inserted spaces and the stretch added per space.
	/// </summary>
	private class TextLine
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;
		public float ExtraSpace;
		public uint NumSpaces;
		public List<char> Text;
	}

}

}
