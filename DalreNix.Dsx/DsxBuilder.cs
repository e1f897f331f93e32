/*
 * Collects byte segments in call order and joins them into one array. Most methods add a record of
 * three segments: a tag header from ApplyDsxTag, the length bytes VelneVik.Asn1Length gives for
 * the payload size, then the payload itself. Strings and timestamps are first encoded as UTF-8.
 * Nothing is joined until ToArray, which sizes the result with Size and then copies each segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DalreNix
{
    public class DsxBuilder
    {
        /// <summary>
        /// Segments are held by reference, so a change a caller makes to an appended array before
        /// ToArray shows up in the output.
        /// </summary>
        private List<byte[]> dsxList;
    
        public DsxBuilder()
        {
            // Expect at least 30 elements: dsx, starttag, length, dsxVersion, hdrTag, length, version, ...
            dsxList = new List<Byte[]>(30);
        }

        public void Append(byte[] arrayBytes)
        {
            dsxList.Add(arrayBytes);
        }
    
        public Int32 Size()
        {
            Int32 sz = 0;
            for (int i = 0; i < dsxList.Count; i++)
            {
                sz += dsxList[i].Length;
            }
            return sz;
        }
    
        public byte[] ToArray()
        {
            byte[] retval = new byte[Size()];
            int start = 0;
            for (int i = 0; i < dsxList.Count; i++)
            {
                // Each segment lands right after the previous one; for example, segments of 4, 1
                // and 3 bytes go to offsets 0, 4 and 5 in an 8-byte result.
                Array.Copy(dsxList[i].ToArray(), 0, retval, start, dsxList[i].Length);
                start += dsxList[i].Length;
            }
            return retval;
        }
    
        public byte[] ApplyDsxTag(DsxTag tag)
        {
            // The header is a fixed three-byte prefix followed by the tag's value cast to a byte,
            // so only the low byte of the enum value is kept.
            return new Byte[] { 0x44, 0x53, 0x58, (Byte)tag };
        }
    
        public void Version(byte[] version)
        {
            dsxList.Add(ApplyDsxTag(DsxTag.Version));
            dsxList.Add(VelneVik.Asn1Length(version.Length));
            dsxList.Add(version);
        }
    
        public void EncryptionOid(string encryptionOid)
        {
            var bytes = Encoding.UTF8.GetBytes(encryptionOid);
            dsxList.Add(ApplyDsxTag(DsxTag.EncryptionOid));
            dsxList.Add(VelneVik.Asn1Length(bytes.Length));
            dsxList.Add(bytes);
        }
    
        public void AppendTagString(DsxTag tag, String stringData)
        {
            var bytes = Encoding.UTF8.GetBytes(stringData);
            dsxList.Add(ApplyDsxTag(tag));
            dsxList.Add(VelneVik.Asn1Length(bytes.Length));
            dsxList.Add(bytes);
        }
    
        public void AppendTagByteArray(DsxTag tag, byte[] arrayData)
        {
            dsxList.Add(ApplyDsxTag(tag));
            dsxList.Add(VelneVik.Asn1Length(arrayData.Length));
            dsxList.Add(arrayData);
        }
    
        public void AppendTagByte(DsxTag tag, byte inData)
        {
            var arrData = new Byte[1] { inData };
            dsxList.Add(ApplyDsxTag(tag));
            dsxList.Add(VelneVik.Asn1Length(1));
            dsxList.Add(arrData);
        }
    
        public void AppendTagBool(DsxTag tag, bool flag)
        {
            // The payload is a single byte, 0 for false and 1 for true.
            var arrData = new Byte[1] { (Byte)((flag == false) ? 0x00 : 0x01) };
            dsxList.Add(ApplyDsxTag(tag));
            dsxList.Add(VelneVik.Asn1Length(1));
            dsxList.Add(arrData);
        }
    
        public void AppendTagDateTime(DsxTag tag, DateTime dateTime)
        {
            // e.g. 20110219153748.23800Z
            dsxList.Add(ApplyDsxTag(tag));
            // For 19 Feb 2011 at 15:37:48.238 this gives 20110219153748.23800Z: milliseconds take
            // three digits, then two literal zeros and a Z follow.
            string dateString = String.Format("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}.{6:000}00Z",
                                                dateTime.Year, dateTime.Month, dateTime.Day,
                                                dateTime.Hour, dateTime.Minute, dateTime.Second,
                                                dateTime.Millisecond);
            var bytes = Encoding.UTF8.GetBytes(dateString);
            dsxList.Add(VelneVik.Asn1Length(bytes.Length));
            dsxList.Add(bytes);
        }
    }
}
