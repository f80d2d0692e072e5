// Stands in for ImageProcessor.Quantizers.OctreeQuantizer (package ImageProcessor, not served here): reduces an
// image to an 8-bit palette of at most 255 colours found with an octree, plus one transparent entry.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ImageProcessor.Formats;

namespace ImageProcessor.Quantizers
{
    public class OctreeQuantizer
    {
        private const int MaxColors = 255;
        private const int TransparentIndex = 255;

        /// <summary>Pixels with less alpha than this take the transparent entry.</summary>
        private const int AlphaThreshold = 128;

        private sealed class Node
        {
            public readonly Node[] Children = new Node[8];
            public bool IsLeaf;
            public long Red, Green, Blue, Count;
            public int Index;
        }

        /// <summary>An 8-bit indexed copy of <paramref name="Image"/>.</summary>
        public Bitmap Quantize(Image Image)
        {
            int Width = Image.Width, Height = Image.Height;
            int[] Pixels = new int[Width * Height];
            using (Bitmap Source = FormatUtilities.DeepCloneImageFrame(Image, PixelFormat.Format32bppArgb))
            {
                BitmapData Data = Source.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(Data.Scan0, Pixels, 0, Pixels.Length);
                Source.UnlockBits(Data);
            }

            // Reducible[L] holds the inner nodes at depth L; the deepest are merged first while there are too many leaves.
            Node Root = new();
            List<Node>[] Reducible = new List<Node>[8];
            for (int L = 0; L < 8; L++)
                Reducible[L] = new List<Node>();
            int Leaves = 0;
            foreach (int Pixel in Pixels)
            {
                if ((Pixel >> 24 & 255) < AlphaThreshold)
                    continue;
                Node Node = Root;
                for (int Level = 0; !Node.IsLeaf; Level++)
                {
                    int I = ChildIndex(Pixel, Level);
                    if (Node.Children[I] == null)
                    {
                        Node.Children[I] = new Node { IsLeaf = Level == 7 };
                        if (Level == 7)
                            Leaves++;
                        else
                            Reducible[Level + 1].Add(Node.Children[I]);
                    }
                    Node = Node.Children[I];
                }
                Node.Red += Pixel >> 16 & 255;
                Node.Green += Pixel >> 8 & 255;
                Node.Blue += Pixel & 255;
                Node.Count++;
                while (Leaves > MaxColors)
                    Leaves -= Reduce(Reducible);
            }

            Bitmap Result = new(Width, Height, PixelFormat.Format8bppIndexed);
            Result.SetResolution(Image.HorizontalResolution, Image.VerticalResolution);
            ColorPalette Palette = Result.Palette;
            int Next = 0;
            AssignPalette(Root, Palette.Entries, ref Next);
            Palette.Entries[TransparentIndex] = Color.FromArgb(0, 0, 0, 0);
            Result.Palette = Palette;

            byte[] Indices = new byte[Width];
            BitmapData Target = Result.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            for (int Y = 0; Y < Height; Y++)
            {
                for (int X = 0; X < Width; X++)
                {
                    int Pixel = Pixels[Y * Width + X];
                    if ((Pixel >> 24 & 255) < AlphaThreshold)
                    {
                        Indices[X] = TransparentIndex;
                        continue;
                    }
                    Node Node = Root;
                    for (int Level = 0; !Node.IsLeaf; Level++)
                        Node = Node.Children[ChildIndex(Pixel, Level)];
                    Indices[X] = (byte)Node.Index;
                }
                Marshal.Copy(Indices, 0, Target.Scan0 + Y * Target.Stride, Width);
            }
            Result.UnlockBits(Target);
            return Result;
        }

        /// <summary>Which of the eight children the colour falls into at <paramref name="Level"/>: one bit each of R, G and B.</summary>
        private static int ChildIndex(int Pixel, int Level)
        {
            int Shift = 7 - Level;
            return (Pixel >> (16 + Shift) & 1) << 2 | (Pixel >> (8 + Shift) & 1) << 1 | (Pixel >> Shift & 1);
        }

        /// <summary>Merges the children of the deepest inner node into it; returns by how many the leaves fell.</summary>
        private static int Reduce(List<Node>[] Reducible)
        {
            int Level = 7;
            while (Reducible[Level].Count == 0)
                Level--;
            List<Node> List = Reducible[Level];
            Node Node = List[List.Count - 1];
            List.RemoveAt(List.Count - 1);

            int Children = 0;
            for (int I = 0; I < 8; I++)
            {
                Node Child = Node.Children[I];
                if (Child == null)
                    continue;
                Node.Red += Child.Red;
                Node.Green += Child.Green;
                Node.Blue += Child.Blue;
                Node.Count += Child.Count;
                Node.Children[I] = null;
                Children++;
            }
            Node.IsLeaf = true;
            return Children - 1;
        }

        private static void AssignPalette(Node Node, Color[] Entries, ref int Next)
        {
            if (Node.IsLeaf)
            {
                Node.Index = Next;
                Entries[Next++] = Color.FromArgb((int)(Node.Red / Node.Count), (int)(Node.Green / Node.Count), (int)(Node.Blue / Node.Count));
                return;
            }
            foreach (Node Child in Node.Children)
                if (Child != null)
                    AssignPalette(Child, Entries, ref Next);
        }
    }
}
