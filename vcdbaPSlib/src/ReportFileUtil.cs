/*
 * Wraps one binary file at a time, opened either for reading or for writing, and moves raw byte
 * arrays in or out of it. An Open method must succeed before the matching Read, Write or Close
 * call, since those use the stream, reader and writer it creates.
 */
using System;
using System.IO;

namespace vcdbaPSlib
{
    public class ReportFileUtil
    {
        public FileStream fs;
        private BinaryReader binReader;
        private BinaryWriter binWriter;
        
        //OPEN FILE FOR READ
        public Boolean OpenReadDataFile(string sPath, ref long lFileSize)
        {
            try
            {
                // A missing file or any open error gives false; on success lFileSize holds the
                // length, so the caller can size ReadDataStream.
                if( File.Exists(sPath) == false)
                    return false;

                fs = new FileStream(sPath, FileMode.Open, FileAccess.Read);
                binReader = new BinaryReader(fs);
                lFileSize = fs.Length;
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        //OPEN FILE FOR WRITE
        public Boolean OpenWriteDataFile(string sPath)
	    {
            try
            {
                // Never overwrites: an existing file, or one created meanwhile and rejected by
                // CreateNew, gives false.
                if( File.Exists(sPath) == true)
                    return false;

                fs = new FileStream(sPath, FileMode.CreateNew);
                binWriter = new BinaryWriter(fs);

            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }
        
	    //READ BINARY DATA STREAM
	    public Byte[] ReadDataStream(long lDataSize)
	    {
		    // Near the end of the file ReadBytes returns fewer bytes than requested, and an empty
		    // array at the end.
		    return binReader.ReadBytes((Int32)lDataSize);
	    }

	    //WRITE BINARY DATA STREAM
	    public void WriteDataStream(Byte[] pData)
	    {
		    binWriter.Write(pData);
	    }

	    //CLOSE DATA FILE	
	    public void CloseReadDataFile()
	    {
		    binReader.Close();
		    fs.Close();
	    }
        public void CloseWriteDataFile()
        {
            binWriter.Close();
            fs.Close();
        }

    }
}
