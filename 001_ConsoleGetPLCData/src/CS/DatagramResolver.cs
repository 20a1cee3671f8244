/*
 * Splits received text into complete messages that each end with a fixed end tag, and hands the
 * unfinished tail back through the ref parameter. The constructor fixes the tag. Each Resolve call
 * then peels messages off the front of the buffer until no tag remains. Whatever is left in the
 * ref string is the start of a message that has not yet arrived in full.
 */
using System;
using System.Collections;


namespace ConsoleGetPLCData.CS
{
    /// <summary>
    /// 读取数据报文的辅助类
    /// </summary>
    public class DatagramResolver
    {
        /// <summary>
        /// 结束标志
        /// </summary>
        private string endTag;
        /// <summary>
        /// 获取设定的结束标记
        /// </summary>
        public string EndTag
        {
            get { return endTag; }

        }
        /// <summary>
        /// 受保护的无参构造方法，目的是不允许开发人员使用无参的方法创建该数据报文读取器对象
        /// </summary>
        protected DatagramResolver()
        { }

        /// <summary>
        /// 创建数据报文读取辅助类DatagramResolver的实例，指定用来判断数据报文解析的结束标记字符串
        /// </summary>
        /// <param name="endTag"></param>
        public DatagramResolver(string endTag)
        {
            // A non-empty tag is required because an empty tag would match at position 0 on every
            // pass, leave the buffer unchanged, and keep Resolve looping forever.
            if (endTag == null)
            {
                throw new ArgumentNullException("结束标记不能为null");
            }
            if (endTag == "")
            {
                throw new ArgumentException("结束标记符号不能为空字符串");
            }
            this.endTag = endTag;
        }
        /// <summary>
        /// 从传入的原始数据报文中解析出完整的数据报文放入一个字符串数组中返回
        /// 并将剩余的未解析的字符串赋值给rawDatagram
        /// </summary>
        /// <param name="rawDatagram">收到的原始数据报文字符串</param>
        /// <returns>解析出来的符合条件的单个数据报文</returns>
        public virtual string[] Resolve(ref string rawDatagram)
        {
            ArrayList datagramList = new ArrayList();
            int index = -1;
            string data;

            // With tag "#", "ab#cd#ef" yields "ab#" and "cd#" and leaves "ef". "ab#" yields "ab#"
            // and leaves "". "ab" yields an empty array and leaves "ab". A null rawDatagram throws
            // NullReferenceException at IndexOf.
            while (true)
            {
                index = rawDatagram.IndexOf(this.endTag, index + 1);
                if (index != -1)
                {
                    data = rawDatagram.Substring(0, index + this.endTag.Length);
                    datagramList.Add(data);
                    if (index + this.endTag.Length < rawDatagram.Length)
                    {
                        rawDatagram = rawDatagram.Substring(index + this.endTag.Length, rawDatagram.Length - data.Length);
                        // The next search starts at the remainder's first character, which may
                        // itself begin a tag.
                        index = -1;

                    }
                    else
                    {
                        rawDatagram = "";
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            string[] messages = new string[datagramList.Count];
            datagramList.CopyTo(messages);
            return messages;

        }

    }
}
