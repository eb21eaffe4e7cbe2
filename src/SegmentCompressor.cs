/*
 * Packs a segment's bytes into a version 1 container with fixed eight-byte start data, and reports
 * the container's full size.
 */
namespace IxveRel
{   
	public class SegmentCompressor
	{   //Compress data in section
		public void compressSegment(ref byte[] dataIn, ref byte[] dataOut, ref int compSize)
		{
            dataOut = BrabeBex.Create(BrabeBex.ContainerVersion.V1, dataIn, StartData);
            compSize = dataOut.Length;
        }

        private static readonly byte[] StartData = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x00 };
        
    }
}
