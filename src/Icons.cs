/*
 * Maps icon definitions loaded from XML to source rectangles on a texture. LoadFromXMLFile
 * deserializes a list of Icon entries; for each, ComputeRectangle takes a crop region or the whole
 * texture, then optionally one cell of an even grid inside it, and ComputeFRectangle scales that
 * pixel rectangle to 0..1 texture coordinates.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Graphics;

namespace At {
	public class Icon {
		[XmlAttribute("Name")]
		public string Name;
		public string Texture;
		[XmlIgnore] public Texture2D TextureHandle;
		[XmlElement("TileW")] public int TextureTileW;
		[XmlElement("TileH")] public int TextureTileH;
		[XmlElement("TileX")] public int TextureTileX;
		[XmlElement("TileY")] public int TextureTileY;
		[XmlElement("CropX")] public int TextureCropX;
		[XmlElement("CropY")] public int TextureCropY;
		[XmlElement("CropW")] public int TextureCropW;
		[XmlElement("CropH")] public int TextureCropH;
		public Icon() {
			Name = "unnamed";
			Texture = "default_icon";
			TextureTileW = TextureTileH = TextureTileX = TextureTileY = 0;
			TextureCropX = TextureCropY = TextureCropW = TextureCropH= 0;
		}
		public FRectangle ComputeFRectangle(int tex_w, int tex_h) {
			Microsoft.Xna.Framework.Rectangle r = ComputeRectangle(tex_w, tex_h);
			// Divides by the full texture size, not the crop, since the result addresses the whole
			// texture: (64,64,64,64) on 256x128 becomes (0.25,0.5,0.25,0.5).
			float uw = 1.0f / tex_w, uh = 1.0f / tex_h;
			return new FRectangle(r.X * uw, r.Y * uh, r.Width * uw, r.Height * uh);
		}
		/// <summary>
		/// Example: 256x128 texture, no crop, 4x2 grid, tile (1,1): cells are 64x64 and the result
		/// is (64,64,64,64). With CropX 32, CropW 128, CropH 64 and a 2x1 grid, tile (1,0) gives
		/// (96,0,64,64). Division truncates, so leftover pixels are dropped.
		/// </summary>
		public Microsoft.Xna.Framework.Rectangle ComputeRectangle(int tex_w, int tex_h) {
			int cx = 0, cy = 0;
			if (TextureCropW > 0 && TextureCropH > 0) {
				tex_w = TextureCropW;
				tex_h = TextureCropH;
				cx = TextureCropX;
				cy = TextureCropY;
			}
			if (TextureTileW > 0 && TextureTileH > 0) {
				int x, y;
				int w = tex_w / TextureTileW;
				int h = tex_h / TextureTileH;
				x = cx + (TextureTileX * w);
				y = cy + (TextureTileY * h);
				return new Microsoft.Xna.Framework.Rectangle(x, y, w, h);
			}
			return new Microsoft.Xna.Framework.Rectangle(cx, cy, tex_w, tex_h);
		}
	} // end of class Icon

	[XmlRoot("Icons")]
	public class Icons {
		[XmlElement("Icon")]
		public List<Icon> icons;
		public static Icons LoadFromXMLFile(string path) {
			XmlSerializer s = Helpers.CreateXmlSerializer(typeof(Icons));
			using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read))
			using (XmlReader xr = XmlReader.Create(f, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) {
				return (s.Deserialize(xr)) as Icons;
			}
		}
	} // end of class Icons

} // end of namespace
