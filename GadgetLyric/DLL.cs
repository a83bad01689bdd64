/*
 * Parses timestamped lyric files into an array sorted by StartTime and plays it back with a 100 ms
 * timer that raises ConsoleLyricEvent as each line comes due. Times are counted in hundredths of a
 * second. LoadLyric must run before Play: it clears old state, fills LyricList, adds two sentinel
 * entries and sorts the result into Lyrics, which the timer, SetTime and GetLyrics all read.
 * Status codes go out through LyricEvent: 200 after a load, 201 on Pause, 202 on Stop, and 203
 * when a file is missing or unreadable or there is nothing to play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Timers;
using System.Threading;
using System.Text.RegularExpressions;

namespace GadgetLyric
{
    [ClassInterface(ClassInterfaceType.None), Guid("41D70C32-EC7F-4f9e-B64D-018F816E07E4"), ComVisible(true)]
    public class AnalysisLyric
    {
        /// <summary>
        /// Parsed entries are collected here, but playback only reads the sorted Lyrics array that
        /// Sort builds from this list.
        /// </summary>
        protected List<Lyric> LyricList = new List<Lyric>();

        protected System.Timers.Timer LyricTimer;
        /// <summary>
        /// Playback clock in hundredths of a second, the same unit as Lyric.StartTime.
        /// </summary>
        protected int LyricTime;

        protected StreamReader sr;

        protected Lyric[] Lyrics;
        /// <summary>
        /// Index of the next entry to raise; the timer keeps it at or below Lyrics.Length - 2, so
        /// Lyrics[Index + 1] stays readable.
        /// </summary>
        protected int Index;

        public delegate void LyricHandler(int command);

        public event LyricHandler LyricEvent;

        public delegate void ConsoleLyricHandler(int startTime, string nowLyric, int length, int index, int flag);

        public event ConsoleLyricHandler ConsoleLyricEvent;

        //构造类
        public AnalysisLyric()
        {
            LyricTimer = new System.Timers.Timer();
            LyricTimer.Enabled = false;
            LyricTimer.Interval = 100;
            // With no SynchronizingObject set, Elapsed runs on a thread-pool thread, so
            // ConsoleLyricEvent handlers run off the caller's thread.
            LyricTimer.Elapsed += new ElapsedEventHandler(LyricTimer_Elapsed);
            // Starts with an empty array, so Play raises 203 until a file is loaded.
            Lyrics = LyricList.ToArray();

        }
        //定时器
        private void LyricTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //-1为前，0为正常，1为后
            int flag = 1;
            // A line's length is the gap to the next entry's start; for the blank 49999 sentinel
            // that gap is 1.
            int length = Lyrics[Index + 1].StartTime - Lyrics[Index].StartTime;
            Random r = new Random();
            // Each 100 ms tick adds 10 to 12 hundredths, so the clock keeps roughly to real time
            // with a little random jitter.
            LyricTime += r.Next(10, 13);
            Random ra = new Random();
            // The line fires once the clock reaches its StartTime, or when the random slack puts
            // it up to 3 hundredths early.
            if (LyricTime - ra.Next(3) > Lyrics[Index].StartTime || LyricTime >= Lyrics[Index].StartTime || LyricTime + ra.Next(4) > Lyrics[Index].StartTime)
            {
                RaiseEvent(Lyrics[Index].StartTime, Lyrics[Index].LyricText, length, Index, flag);
                // Resetting the clock to just past the raised line keeps the random steps from
                // adding up.
                LyricTime = Lyrics[Index].StartTime + 5;
                // Take entries A, B, a blank at 49999 and "end" at 50000 (Length 4). Index moves
                // 0, 1, 2. When the blank fires, 3 < 3 fails, so the timer stops and resets. "end"
                // is never raised; it only gives the last length.
                if (Index + 1 < (Lyrics.Length - 1))
                {
                    Index++;
                }
                else
                {
                    LyricTimer.Enabled = false;
                    Index = 0;
                    LyricTime = 0;
                }
            }
        }
        //提供出Event
        protected void RaiseEvent(int startTime, string value, int length, int index, int flag)
        {
            if (ConsoleLyricEvent != null)
            {
                ConsoleLyricEvent(startTime, value, length, index, flag);
            }
        }
        protected void RaiseCommand(int c)
        {
            if (LyricEvent != null)
            {
                LyricEvent(c);
            }
        }
        //清除所有，初始化
        protected void Clear()
        {
            LyricTime = 0;
            this.LyricTimer.Enabled = false;
            LyricList.Clear();
            Lyrics = LyricList.ToArray();
            Index = 0;
        }
        //排序LyricList
        protected void Sort(List<Lyric> list)
        {
            // Sorting uses the LyricList field and swaps whenever a later entry starts earlier,
            // giving ascending StartTime. Once i reaches Length - 1, the inner loop does no work.
            Lyrics = LyricList.ToArray();
            Lyric temp;
            for (int i = 0; i <= Lyrics.Length; i++)
            {
                for (int j = i + 1; j < Lyrics.Length; j++)
                {
                    if (Lyrics[i].StartTime > Lyrics[j].StartTime)
                    {
                        temp = Lyrics[i];
                        Lyrics[i] = Lyrics[j];
                        Lyrics[j] = temp;
                    }
                }
            }
        }

        public Lyric[] GetLyrics
        {
            get
            {
                return Lyrics;
            }
        }

        //读取文件并把完整的时间和歌词写入一个类数据类型
        public bool LoadLyric(string path)
        {
            // The timer stops and both collections are emptied first, so after a failed load
            // Lyrics is empty.
            this.Clear();
            if (!File.Exists(path))
            {
                // A missing file gives a one-entry placeholder, and Play then raises 203. The
                // method returns true on every path.
                Lyrics = new Lyric[] { new Lyric { StartTime = 0, LyricText = "没有搜索到相应的歌词!" } };
                this.RaiseCommand(203);
                return true;
            }
            try
            {
                sr = new StreamReader(path, Encoding.Default);

                //文件读取一行
                string line = null;
                //正则表达式，可以匹配时间跟歌词
                Regex regex = new Regex("^\\[\\d\\d:\\d\\d.?\\d?\\d?\\d?\\d?\\d?\\]");

                line = sr.ReadLine();//一行一行读，文件末行会是 NULL

                while (line != null)//判断当前读到的行是否不是最后一行
                {
                    if (line.Trim() != "")
                    {
                        do//匹配一整行
                        {
                            //匹配一个个时间
                            Match matchTime = regex.Match(line);
                            // The pattern is anchored at the line start, so each pass removes one
                            // leading time tag. A line like [00:10.00][01:20.00]Hi gives two
                            // entries, both with the text Hi. A line that does not start with a
                            // tag adds nothing.
                            while (matchTime.Success)//找到一个时间匹配
                            {
                                string mm = matchTime.Value.Replace("[", "").Replace("]", "");//去掉时间的包含符号
                                // For 01:23.45 this is 1*6000 + 23.45*100, about 8345. The int
                                // cast drops any fraction, and the invariant culture makes '.' the
                                // decimal point.
                                int startTime = Convert.ToInt32(mm.Split(':')[0]) * 6000 + (int)(Convert.ToSingle(mm.Split(':')[1], System.Globalization.CultureInfo.InvariantCulture) * 100);//获取时间的数值
                                string lyric = line.Substring(line.LastIndexOf(']') + 1);//拿出歌词
                                Lyric newLyric = new Lyric();
                                newLyric.StartTime = startTime;
                                newLyric.LyricText = lyric;
                                LyricList.Add(newLyric);//歌词跟时间写入LyricList
                                line = regex.Replace(line, "");//去掉一个时间然后继续循环
                                matchTime = regex.Match(line);
                            }
                            // The surrounding do/while(true) runs its body only once.
                            break;//匹配完毕，退出do循环，进入下一行匹配
                        } while (true);
                    }
                    line = sr.ReadLine();//读取下一行
                }
                Lyric tempEnd = new Lyric();
                // These sentinels sort after normal lines and give the last real line a following
                // entry to measure its length against.
                tempEnd.StartTime = 50000;
                tempEnd.LyricText = "end";
                Lyric tempBegin = new Lyric();
                tempBegin.StartTime = 49999;
                tempBegin.LyricText = "";
                LyricList.Add(tempBegin);
                LyricList.Add(tempEnd);
                Sort(LyricList);
                this.RaiseCommand(200);
            }
            catch
            {
                // Any read or parse error, such as a bad number, reports 203. Sort is then
                // skipped, so Lyrics stays empty.
                this.RaiseCommand(203);
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();//最后把Stream流关闭
                }
            }
            return true;
        }
        //这接下来都是歌词控制
        public void Play()
        {
            if (Lyrics.Length > 1)
            {
                this.LyricTimer.Enabled = true;
            }
            else
            {
                this.RaiseCommand(203);
            }
        }
        public void Pause()
        {
            // Index and LyricTime are kept, so a later Play resumes from the same place.
            this.RaiseCommand(201);
            this.LyricTimer.Enabled = false;
        }
        public void Stop()
        {
            this.RaiseCommand(202);
            // Clear drops the loaded lyrics, so LoadLyric has to run again before Play.
            this.Clear();
        }
        //设置时间
        public void SetTime(int time)
        {
            // Disabling the timer first stops new ticks while Index and the clock are changed.
            this.LyricTimer.Enabled = false;
            LyricTime = time;
            for (int i = 0; i < Lyrics.Length - 1; i++)
            {
                // SetTime sets Index to the first line starting after time; outside all ranges
                // Index keeps its old value, and the timer restarts whenever Play would start it.
                if ((time >= Lyrics[i].StartTime) && (time < Lyrics[i + 1].StartTime))
                {
                    Index = i + 1;
                    break;
                }
            }
            this.LyricTimer.Enabled = Lyrics.Length > 1;
        }
    }
    public struct Lyric
    {
        public int StartTime;
        public string LyricText;
        public int EndTime;//没用到
    }
}
