/*
 * Entry point of the converter. It requires the input and output paths, parses the switches and
 * derives the sector and track counts from them. It then reads the flat image into a D88File and
 * writes it out as a D88 image under a boot name. File-not-found, size and index errors are
 * printed as messages.
 */
using System;
using System.IO;

namespace x12d_d88
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("#------------------------------------------------#");
            Console.WriteLine("#   .2D (X1 320KB) → .D88変換 v1.2");
            Console.WriteLine("#        (C)2017-2021 Hanako Sample.");
            Console.WriteLine("#------------------------------------------------#");


            D88File d88 = new D88File();

            // Both paths must be present before any option is parsed.
            if (args.Length < 2)
            {
                Console.WriteLine("  書式: [入力(.2D)] [出力(.d88)] ([-tr 出力トラック数]) ([-l BootName]) ([-2hd])");
                return;
            }

            Console.WriteLine("  入力ファイル(.2D): {0}", args[0]);
            Console.WriteLine("  出力ファイル(.D88): {0}", args[1]);

            // オプション解析
            Option opt = new Option();
            // Parse scans every argument, so the two paths are checked as well, but they are
            // ignored unless they match a switch.
            opt.Parse(args);

            // オプション情報を取得
            bool specified_2hd = opt.Is2HD();     //  2HDを指定したか

            // 2HD input is cut into 26 sectors per track and 2D input into 16; both use 256-byte
            // sectors.
            int sector_num = specified_2hd ? 26 : 16;       // 出力セクタ数
            int track_num = opt.TrackNum();             // 出力トラック数

            // オプション情報を表示
            Console.WriteLine("  出力形式: {0}", specified_2hd ? "2HD" : "2D");
            Console.WriteLine("  出力トラック数: {0}", track_num);
            Console.WriteLine("  出力セクタ数: {0}", sector_num);

            // Each caught error only prints its message, and Main then returns normally.
            try
            {
                d88.ReadFile2D_Track(args[0], track_num, sector_num);
                // ブート名を仮定する
                string bootname = Path.GetFileNameWithoutExtension(args[1]);
                if (opt.mBootName != "")
                {
                    bootname = opt.mBootName;
                }
                Console.WriteLine("  Bootname: {0}", bootname);
                // The header gets 0x20 for 2HD and 0x00 otherwise; the DiskType property of d88 is
                // not used here.
                d88.WriteFile(args[1], specified_2hd ? D88File.eD88_DISKTYPE_2HD : D88File.eD88_DISKTYPE_2D, bootname);
                Console.WriteLine("  終了しました。");
            }
            catch (FileNotFoundException e)
            {
                Console.WriteLine("  "+e.Message);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Console.WriteLine("  " + e.Message);
            }
            catch (IndexOutOfRangeException e)
            {
                Console.WriteLine("  " + e.Message);
            }
        }
    }
}
