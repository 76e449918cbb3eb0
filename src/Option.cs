/*
 * Collects the converter's command-line switches: -2hd sets the 2HD flag, -l takes the next
 * argument as the boot name and -tr the next as the track count. Every other argument, the file
 * paths included, is skipped. TrackNum turns these settings into the number of tracks to read.
 */
using System;

namespace x12d_d88
{
    internal class Option
    {
        public string mBootName;      //  ブート名
        public int mTrackNum;
        public bool m2HD_fg; // 2HDを指示
        
        public Option()
        {
            mBootName = "";
            mTrackNum = 0;
            m2HD_fg = false;
        }

        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // If a switch is repeated, the later value overrides the earlier one.
                if (string.Equals(args[i], "-2hd"))
                {
                    m2HD_fg = true;
                }
                else
                {
                    // A trailing -l or -tr with no value is skipped, and a non-numeric -tr counts
                    // as 0, the default.
                    if (string.Equals(args[i], "-l") && i + 1 < args.Length)
                    {
                        mBootName = args[i + 1];
                        i++;
                    }
                    else
                    {
                        if (string.Equals(args[i], "-tr") && i + 1 < args.Length)
                        {
                            int.TryParse(args[i+1], out mTrackNum);
                            i++;
                        }
                    }


                }
            }
        }

        public bool Is2HD()
        {
            return m2HD_fg;
        }

        //  トラック数を返す
        public int TrackNum()
        {
            // A nonzero -tr value wins as given; a negative one makes the read loop load no
            // tracks.
            if (mTrackNum != 0)
            {
                return mTrackNum;
            }

            // 2HD指定の場合は、49track分だけ出力
            if (m2HD_fg)
            {
                // With 26 sectors of 256 bytes, 49 tracks take 326144 bytes, which fits in the
                // 327680-byte input, while 50 would need 332800.
                return 49;
            }

            // 2D は 80トラック
            return 80;
        }

    }
}
