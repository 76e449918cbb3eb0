// D88 reader

using System;
using System.Collections.Generic;
using System.IO;


namespace x12d_d88
{
    /// <summary>
    /// Converts a flat sector dump into the D88 disk-image layout. ReadFile2D_Track slices a 320KB
    /// raw image into fixed 256-byte sectors, and ReadFile parses an existing D88 image through its
    /// track-offset table. WriteFile then emits a 32-byte header, a 164-entry offset table and
    /// every loaded track. Tracks live in a 164-slot array where a null slot means no track and
    /// gets a zero table entry. Each track keeps its sectors in order, and each sector writes a
    /// 16-byte header followed by its data. m_TotalSize starts at the header-plus-table size and
    /// grows with each loaded track; it becomes the header's size field, so a read must come before
    /// WriteFile.
    /// </summary>
    public class D88File
    {
        public const int eD88_DISKTYPE_2D = 0x00;
        public const int eD88_DISKTYPE_2HD = 0x20;
        public static readonly int TRACK_OFFSET = 0x2B0;	//         688 = (4*164 + 0x20 )
        public static readonly int TRACK_TABLE_OFFSET = 0x20;
        /// <summary>
        /// WriteFile puts 17 name bytes, 9 reserved bytes and the write-protect byte (26 bytes in
        /// all) before the disk type, so the type sits at byte 27.
        /// </summary>
        private static readonly int DISK_TYPE_OFFSET = 27; 


        //  フロッピトラック情報クラス
        public class D88Track
        {
            //  内部セクタリスト
            private List<D88Sector> m_SectorList;

            // 各種サイズ
            public int m_Size;			//  セクタサイズの合計
            public int m_SectorNum;		//  セクタ数

            //  Size getter
            public int TrackSize
            { get { return m_Size; } }

            //  セクタ数getter
            public int SectorNum
            { get { return m_SectorNum; } }

            //  コンストラクタ
            public D88Track()
            {
                m_SectorList = new List<D88Sector>();
                m_Size = 0;
                m_SectorNum = 0;
            }

            //  データ書き込み
            //////////////////////////////////////////////////////////////
            //  固定長データのみ対応
            public void WriteData(BinaryWriter w)
            {
                // Sectors go out back to back in list order with no per-track header, so exactly
                // TrackSize bytes are written, which is what WriteFile's offset table assumes.
                int num_sector = m_SectorList.Count;
                for(int i=0; i<num_sector; i++)
                {
                    m_SectorList[i].WriteData(w);
                }
            }

            //  2Dファイルの読み込み
            //  track_no 0-79
            public int ReadTrackSector(int track_no, byte[] data, int data_offset, int sector_num)
            {
                // total_sector_size counts only the raw data bytes taken from data, which the
                // caller adds to its offset, while m_Size also counts a 16-byte header per sector;
                // with 16 sectors, 4096 bytes are consumed and m_Size becomes 16 × (16 + 256) =
                // 4352.
                int total_sector_size = 0;
                m_SectorNum = sector_num;
                //  2Dは、 256Byte固定
                int SectorSize = 256;
                
                for (int j = 0; j < m_SectorNum; j++)
                {
                    D88Sector NewSector = new D88Sector();
                    //  セクタヘッダを潰し
                    NewSector.m_Cylinder = (byte)(track_no / 2);
                    // Tracks alternate surfaces, so track 5 becomes cylinder 2 and surface 1, and
                    // its sector IDs run from 1 up to sector_num.
                    NewSector.m_Surface = (byte)(track_no & 0x1);
                    NewSector.m_Sector = (byte)(j + 1);
                    NewSector.m_Length = 1; //  セクタサイズ 1 = 256byte
                    NewSector.m_Status = D88Sector.eSTATUS_NORMAL;
                    NewSector.m_SectorLength = SectorSize;
                    NewSector.m_SectorNum = m_SectorNum;
                    NewSector.m_Data = new byte[SectorSize];
                    for (int k = 0; k < SectorSize; k++)
                    {
                        NewSector.m_Data[k] = data[data_offset++];
                        total_sector_size++;
                    }

                    m_Size += 16; //  HEADER_SIZE
                    m_Size += NewSector.m_SectorLength;
                    m_SectorList.Add(NewSector);
                }

                return total_sector_size;
            }

            // ファイルから全部の sector を環状にトラックにロードする
            public void ReadTrack(byte[] file, int track_offset)
            {
                int sector;
                int ReadOffset = 0;

                // トラックのヘッダ情報
                sector = file[track_offset + 4];
                // Only the low byte of the sector count in the first sector's header is used, and
                // every sector of the track records that same count.
                m_SectorNum = sector;
                m_Size = 0;
                {
                    for (int j = 0; j < sector; j++)
                    {
                        D88Sector NewSector = new D88Sector();
                        // ReadOffset is the running position within the track: each sector
                        // advances it by 16 header bytes plus its length.
                        NewSector.m_Cylinder = file[track_offset + ReadOffset];
                        // The header layout parsed here mirrors D88Sector.WriteData: C, H, R, N at
                        // bytes 0-3, sector count at 4-5, density 6, deleted 7, status 8, five
                        // zero bytes, then the little-endian data length at 14-15.
                        NewSector.m_Surface = file[track_offset + ReadOffset + 1];
                        NewSector.m_Sector = file[track_offset + ReadOffset + 2];
                        NewSector.m_Length = file[track_offset + ReadOffset + 3];
                        NewSector.m_SectorNum = sector;
                        NewSector.m_Density = file[track_offset + ReadOffset + 6];
                        NewSector.m_Deleted = file[track_offset + ReadOffset + 7];
                        NewSector.m_Status = file[track_offset + ReadOffset + 8];

                        // セクタ長
                        int SectorSize = file[track_offset + ReadOffset + 14] |
                            (file[track_offset + ReadOffset + 15] << 8);

                        // The byte count comes from bytes 14-15, not from the size code m_Length,
                        // so sectors within one track may differ in size.
                        NewSector.m_SectorLength = SectorSize;
                        NewSector.m_Data = new byte[SectorSize];
                        for (int k = 0; k < SectorSize; k++)
                        {
                            NewSector.m_Data[k] = file[track_offset + ReadOffset + 16 + k];
                        }
                        ReadOffset += 16;
                        ReadOffset += SectorSize;
                        m_SectorList.Add(NewSector);

                        m_Size += 16; //  HEADER_SIZE
                        m_Size += SectorSize;
                    }
                }
            }
            /// <summary>
            /// For codes 0-3 this gives 128 shifted left by the code, e.g. 2 gives 512; any other
            /// code gives 256.
            /// </summary>
            public int CalcSectorLength(int n)
            {
                switch (n)
                {
                    case 0: return 128;
                    case 1: return 256;
                    case 2: return 512;
                    case 3: return 1024;
                    default:
                        return 256;
                }
            }
            //  フォーマット後に期待される書き込みサイズ
            public static int CalcFormatLength(int n)
            {
                // A lookup by size code; any code outside 0-3, negatives included, falls to the
                // default.
                switch (n)
                {
                    case 0: return 129;
                    case 1: return 130;
                    case 2: return 132;
                    case 3: return 136;
                    default:
                        return 192;
                }
            }
            //  GAP3
            public static int CalcGap3Length(int n)
            {
                // Codes 0 and 1 share one value, and codes above 3 reuse the value for code 3.
                switch (n)
                {
                    case 0: return 54;
                    case 1: return 54;  // 2D
                    case 2: return 84;
                    case 3: return 116;
                    default:
                        return 116;
                }
            }

            // セクタベース
            public class D88Sector
            {
                public const byte eSTATUS_NORMAL = 0;
                public const byte eSTATUS_DATA_CRC_ERROR = 0xA0;
                public byte m_Cylinder;
                public byte m_Surface;
                public byte m_Sector;
                /// <summary>
                /// The size code from the header's N byte, where 1 stands for 256 bytes as set in
                /// ReadTrackSector; the real byte count is kept in m_SectorLength.
                /// </summary>
                public byte m_Length;       
                public byte m_Density;
                public byte m_Deleted;
                public byte m_Status;
                public byte[] m_Data;

                public int m_SectorLength;
                /// <summary>
                /// The sector count of the owning track, which is repeated in every sector's
                /// header.
                /// </summary>
                public int m_SectorNum;

                /// <summary>
                /// The order of the header bytes here must match what ReadTrack parses, or a
                /// written image cannot be read back.
                /// </summary>
                public void WriteData(BinaryWriter w)
                {
                    w.Write(m_Cylinder);
                    w.Write(m_Surface);
                    w.Write(m_Sector);
                    w.Write(m_Length);

                    // The count is stored low byte first, e.g. 26 is written as 0x1A, 0x00.
                    byte d = (byte)(m_SectorNum & 0xFF);
                    byte e = (byte)((m_SectorNum >> 8) & 0xFF);
                    w.Write(d);
                    w.Write(e);

                    w.Write(m_Density);
                    w.Write(m_Deleted);

                    w.Write(m_Status); //  エラーコード
                    // Header bytes 9-13 are written as zeros.
                    for (int k = 0; k < 5; k++)
                    {
                        w.Write((byte)0);
                    }
                    // セクタ長
                    {
                        byte l = (byte)(m_SectorLength & 0xFF);
                        byte m = (byte)((m_SectorLength >> 8) & 0xFF);
                        w.Write(l);
                        w.Write(m);
                    }
                    // The whole m_Data array is written, so its length decides how many bytes
                    // follow; sectors built by D88Track give it exactly m_SectorLength bytes.
                    w.Write(m_Data);
                }
            }


        }


        /// <summary>
        /// Holds the type byte read by ReadFile, or 2D after construction; WriteFile takes its own
        /// type argument instead.
        /// </summary>
        public byte DiskType
        {
            get { return m_DiskType; }
        }

        private  D88Track[] m_TrackArray;
        private  int m_TotalSize;
        private byte m_DiskType;        //  ヘッダーのタイプ 0:2D

        public D88File()
        {
            // Every slot starts as null, and 688 covers the header and the offset table before any
            // track is added.
            m_TrackArray = new D88Track[164];
            m_TotalSize = TRACK_OFFSET;
            m_DiskType = eD88_DISKTYPE_2D;

        }

        //  320KB フロッピを使用
        public bool ReadFile2D_Track(string filename, int track_num, int sector_num)
        {
            // The whole input is read into memory, and any size other than 327680 bytes throws
            // ArgumentOutOfRangeException, which Main reports.
            byte[] file = File.ReadAllBytes(filename);

            //  2D/2DDは、 ファイルサイズが固定
            if (file.Length != 320 * 1024)
            {
                throw new System.ArgumentOutOfRangeException("param", "入力ファイルサイズが320KBではありません。");
            }

            int offset = 0;
            // With 16 sectors of 256 bytes a track uses 4096 bytes, so 80 tracks use the whole
            // 320KB; 26-sector tracks of 6656 bytes overrun after 49 tracks, where indexing into
            // the image throws IndexOutOfRangeException, which Main catches before any output is
            // written.
            for (int track = 0; track < track_num; track++)
            {
                D88Track NewTrack = new D88Track();
                // The flat image has no sector headers, so offset moves on by the data bytes only,
                // while m_TotalSize grows by the track size with headers.
                offset += NewTrack.ReadTrackSector(track, file, offset, sector_num); 
                m_TrackArray[track] = NewTrack;
                m_TotalSize += NewTrack.TrackSize;
            }

            return true;
        }

        //  d88ファイルの読み込み
        public bool ReadFile(string filename)
        {
            byte[] file = File.ReadAllBytes(filename);

            // ヘッダをみる
            m_DiskType = file[DISK_TYPE_OFFSET];    // ディスクタイプ

            // トラック読み出し情報 key と offset
            byte t0 = file[TRACK_TABLE_OFFSET + 0]; // 0x20
            byte t1 = file[TRACK_TABLE_OFFSET + 1]; // 0x21
            byte t2 = file[TRACK_TABLE_OFFSET + 2];
            byte t3 = file[TRACK_TABLE_OFFSET + 3];
            int first_track = (t0) | (t1 << 8) | (t2 << 16) | (t3 << 24);

            int num_tracks = 164;   // 0-159  0-163
            // A 160-entry table ends at 0x2A0, so when the first track is not at 0x2B0 only 160
            // entries are read and track data there is not taken as offsets.
            if (first_track != TRACK_OFFSET)
            {
                num_tracks = 160;
            }

            for (int i = 0; i < num_tracks; i++)
            {
                byte a0 = file[TRACK_TABLE_OFFSET + i * 4 + 0];
                byte a1 = file[TRACK_TABLE_OFFSET + i * 4 + 1];
                byte a2 = file[TRACK_TABLE_OFFSET + i * 4 + 2];
                byte a3 = file[TRACK_TABLE_OFFSET + i * 4 + 3];
                // Each entry is a 4-byte little-endian offset from the start of the file; 0 marks
                // an absent track and leaves its slot null.
                int track_offset = (a0) | (a1 << 8) | (a2 << 16) | (a3 << 24);
                if (track_offset != 0)
                {
                    D88Track NewTrack = new D88Track();
                    NewTrack.ReadTrack(file,track_offset);
                    m_TrackArray[i] = NewTrack;
                    m_TotalSize += NewTrack.TrackSize;
                }
            }
            return true;
        }

        public bool WriteFile(string filename, int DiscType, string DiscName)
        {
            using (BinaryWriter writer = new BinaryWriter(
                File.Open(filename, FileMode.Create, FileAccess.Write)))
            {
                // ディスク名
                byte[] DiskNameChar = new byte[17];
                // 初期化
                for (int i = 0; i < 17; i++)
                {
                    DiskNameChar[i] = 0;
                }
                // サイズ合わせ
                byte[] DiscNameBytes = System.Text.Encoding.ASCII.GetBytes(DiscName);

                // Names longer than 16 bytes are cut, so the 17th byte stays zero; characters
                // outside ASCII are encoded as '?'.
                int c = DiscNameBytes.GetLength(0);
                if (c > 16)
                {
                    c = 16;
                }
                for (int i = 0; i < c; i++)
                {
                    DiskNameChar[i] = DiscNameBytes[i];
                }

                // 残りのヘッダー
                byte[] header = new byte[9];
                for (int i = 0; i < 9; i++)
                {
                    header[i] = 0;
                }

                // For 80 tracks of 16 sectors this is 688 + 80 × 4352 = 348848.
                int DiskSize = m_TotalSize;

                writer.Write(DiskNameChar);  // ディスク名
                writer.Write(header); //          予約

                writer.Write((byte)0);      // ライトプロテクト
                writer.Write((byte)DiscType);      // ディスクタイプ

                // 出力サイズ
                {
                    byte e = (byte)((DiskSize) & 0xFF);
                    byte f = (byte)((DiskSize >> 8) & 0xFF);
                    byte g = (byte)((DiskSize >> 16) & 0xFF);
                    byte h = (byte)((DiskSize >> 24) & 0xFF);
                    writer.Write(e);
                    writer.Write(f);
                    writer.Write(g);
                    writer.Write(h);
                }

                // Offsets go only to non-null slots, in slot order, so track 0 sits at 688 and
                // track 1 at 688 + 4352 = 5040.
                int Track_Offset = TRACK_OFFSET;

                // トラックオフセットテーブル
                for (int i = 0; i < 164; i++)
                {
                    byte j = 0;
                    byte k = 0;
                    byte l = 0;
                    byte m = 0;
                    if (m_TrackArray[i] != null)
                    {
                        j = (byte)((Track_Offset) & 0xFF);
                        k = (byte)((Track_Offset >> 8) & 0xFF);
                        l = (byte)((Track_Offset >> 16) & 0xFF);
                        m = (byte)((Track_Offset >> 24) & 0xFF);
                        Track_Offset += m_TrackArray[i].TrackSize;
                    }
                    writer.Write(j);
                    writer.Write(k);
                    writer.Write(l);
                    writer.Write(m);
                }

                // Track data must follow in the same slot order as the table, or the offsets would
                // point at the wrong tracks.
                for (int i = 0; i < 164; i++)
                {
                    if (m_TrackArray[i] != null)
                    {
                        m_TrackArray[i].WriteData(writer);
                    }
                }

                writer.Close();
                
            }
            return true;
        }

        /// <summary>
        /// Returns null for an unloaded slot; an index outside 0-163 throws.
        /// </summary>
        public D88Track GetTrack(int track)
        {
            if (m_TrackArray[track] == null)
            {
                return null;
            }
            return m_TrackArray[track];
        }

    }
}
