/*
 * Reports a named software's monitoring status from a collector to a portal server, and asks that
 * server to delete collected data. Each method reads the portal proxy's install folder from the
 * registry, trying the native key and then the Wow6432Node key. The two HTTP calls read the server
 * host and port from AgentEngine.ini, call an endpoint and read the answer from the first child of
 * the returned XML root. PassiveInterface must get an upload ID through getMointorId before it
 * builds a marker-framed text block, which it then appends to an input file under the install
 * folder.
 */
namespace UploadStatus
{
    using System;
    using System.IO;
    using System.Text;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml;
    using Microsoft.Win32;
    using System.Net;

    /// <summary>
    /// Stateless apart from getIDstr, which each PassiveInterface call overwrites.
    /// </summary>
    public class Passive
    {

        // 数据文件标识
        private const string strFirFlag = "<$MXCC_InputBegin$>";
        /// <summary>
        /// Markers that frame each appended block: begin and end lines, the ID and Status headers,
        /// and for each data line the data-line marker, a type marker and the unit marker.
        /// </summary>
        private const string strLasFlag = "<$MXCC_InputEnd$>";
        private const string strIdFlag = "ID:";
        private const string strStaFlag = "Status:";
        private const string strDataLineFlag = "<$data_line$>";
        private const string strUnitFlag = "<$Unit$>";
        private const string strInt32Flag = "<$Int$>";
        private const string strInt64Flag = "<$Int64$>";
        private const string strFloatFlag = "<$Float$>";
        private const string strStringFlag = "<$string$>";
        private const string strPercentFlag = "<$Percent$>";
        private const string strTimeFlag = "<$Time$>";
        
        /// <summary>
        /// Win32 INI reader: it copies the key's value, or the default when the file or key is
        /// absent, into retVal, truncated to size characters.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Filled through ref by getMointorId, so after a failed lookup it holds the server's error
        /// text rather than an ID.
        /// </summary>
        private string getIDstr = "";

        /// <summary>
        /// Asks the server for the upload ID of an IP and software name; it returns true only when
        /// the first child of the reply's root is named "id", and either way it places that child's
        /// text in getIDstr.
        /// </summary>
        private bool getMointorId(string IP, string strName, ref string getIDstr)
        {
            //get ip and port of the portal  
            string fileFullPath="";
            string strKey = "SOFTWARE\\TorraNex\\Business Monitor Portal";
            // The native registry view is checked first; the Wow6432Node key is only read when the
            // native key is missing.
            RegistryKey proKey = Registry.LocalMachine.OpenSubKey(strKey);
            if (proKey != null)
            {
                fileFullPath = proKey.GetValue("ProxyInstallPath", "").ToString();
                proKey.Close();
            }
            else
            {
                strKey = "SOFTWARE\\Wow6432Node\\TorraNex\\Business Monitor Portal";
                proKey = Registry.LocalMachine.OpenSubKey(strKey);
                if (proKey != null)
                {
                    fileFullPath = proKey.GetValue("ProxyInstallPath", "").ToString();
                    proKey.Close();
                }
            }

            // If neither key exists the path stays empty, so this becomes "\bin\AgentEngine.ini"
            // at the root of the current drive.
            fileFullPath += "\\bin\\AgentEngine.ini";
            string fileName = fileFullPath;

            StringBuilder ip = new StringBuilder(100);
            StringBuilder port = new StringBuilder(100);
            GetPrivateProfileString("info", "ServerHost", "127.0.0.1", ip, 100, fileName);
            GetPrivateProfileString("info", "UpdatePort", "8121", port, 100, fileName);

            // add http://
            string url = "";
            url += "http://";  
            url += ip;
            url += ":";
            url += port;

            url += "/getuploadid.nor?ip=";
            // Percent-encodes the query values, with null sent as an empty value.
            url += Uri.EscapeDataString(IP ?? "");
            url += "&softwarename=";
            url += Uri.EscapeDataString(strName ?? "");

            WebClient wc = new WebClient();
            // Blocks until the reply arrives; network failures surface as WebException and are not
            // caught here.
            byte[] strdata = wc.DownloadData(url);

            string xmlstr = System.Text.Encoding.UTF8.GetString(strdata);

            XmlDocument doc = new XmlDocument();
            // Without a resolver the parser fetches no external DTDs or entities named in the
            // reply.
            doc.XmlResolver = null;
            doc.LoadXml(xmlstr);
            XmlElement root = doc.DocumentElement;
            XmlNode node = root.FirstChild;
            if (("id" == node.Name))
            {
                getIDstr = node.InnerText;
                return true;
            }
            else
            {
                getIDstr = node.InnerText;
                return false;
            }
        }

        //IP: collector pc's ip;softWareName:the name of switch,if softWareName is empty,delete all 
        public string DeleteStatus(string IP, string softWareName)
        {
            //根据IP地址删除采集的数据

            //get ip and port of the portal  
            string userfulStr = "";
            string fileFullPath = "";
            string strKey = "SOFTWARE\\TorraNex\\Business Monitor Portal";
            RegistryKey proKey = Registry.LocalMachine.OpenSubKey(strKey);
            if (proKey != null)
            {
                fileFullPath = proKey.GetValue("ProxyInstallPath", "").ToString();
                proKey.Close();
            }
            else
            {
                strKey = "SOFTWARE\\Wow6432Node\\TorraNex\\Business Monitor Portal";
                proKey = Registry.LocalMachine.OpenSubKey(strKey);
                if (proKey != null)
                {
                    fileFullPath = proKey.GetValue("ProxyInstallPath", "").ToString();
                    proKey.Close();
                }
            }

            fileFullPath += "\\bin\\AgentEngine.ini";
            string fileName = fileFullPath;

            StringBuilder ip = new StringBuilder(100);
            StringBuilder port = new StringBuilder(100);
            GetPrivateProfileString("info", "ServerHost", "127.0.0.1", ip, 100, fileName);
            GetPrivateProfileString("info", "UpdatePort", "8121", port, 100, fileName);

            // add http://
            string url = "http://";
            url += ip;
            url += ":";
            url += port;


           url += "/deletemonitor.nor?ip=";
           url += Uri.EscapeDataString(IP ?? "");

            // Only an empty string leaves out softwarename, which asks for every software on that
            // IP; null differs from "" and so sends an empty softwarename parameter.
            if (softWareName != "")
            {
               url += "&softwarename=";
               url += Uri.EscapeDataString(softWareName ?? "");
            }

            WebClient wc = new WebClient();
            byte[] strdata = wc.DownloadData(url);

            string xmlstr = System.Text.Encoding.UTF8.GetString(strdata);

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlstr);
            XmlElement root = doc.DocumentElement;
            XmlNode node = root.FirstChild;
            // Callers receive an empty string for success and otherwise the server's text.
            if (("success" == node.InnerText))
            {
                return userfulStr;
            }
            else
            {
                userfulStr = node.InnerText;
                return userfulStr;
            }
        }

        /// <summary>
        /// Returns an empty string once the block is appended, or else an error message; parse,
        /// network and registry exceptions propagate to the caller.
        /// </summary>
        public string PassiveInterface(string IP, string status)
        {
            string userfulStr="";
            string fileContent="";
            string strsoftName="";
            string strid="";
            string strst="";

            //read from status
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(status);
            XmlElement root = doc.DocumentElement;
            XmlNode topnode = root.FirstChild;
            XmlNode node = topnode.FirstChild;
            // The software name comes from the first grandchild of the status root; if that
            // attribute is missing, Attributes returns null and .Value throws.
            strsoftName = node.Attributes["软件名称"].Value;

            //translate  Id from collector mod
            string strName = "";
            string strUnit = "";
            string strType = "";
            string strValue = "";
            string strStatus = "";

            //get module Id
            bool result = getMointorId(IP, strsoftName, ref getIDstr);
            if (!result)
            {
                userfulStr = "getMointorId err: ";
                userfulStr += getIDstr;
                return userfulStr;
            }

            strid = getIDstr;

            //add the header information
            fileContent += strFirFlag;
            // Header layout: begin marker, then "ID:<id>" and "Status:" lines, with the status
            // value added by the first parameter below.
            fileContent += "\n";             
            fileContent += strIdFlag;
            fileContent += strid;
            fileContent +="\n";
            fileContent += strStaFlag;

            //根据返回值转换为监控中心可识别返回值
            int nodePos = 0;
            // The leading "//" makes the XPath search the whole document, not just node, so 参数
            // elements from anywhere in status are taken in document order.
            XmlNodeList nodeList = node.SelectNodes("//参数");
            foreach (XmlNode nd in nodeList)
            {
                // Parameters are positional: the first is the status, the second error text, the
                // third and fourth are skipped, and every later one becomes a data line.
                if (nodePos == 0)
                {
                    //如果状态参数不为0或者1，则写入4（未知状态），添加错误信息
                    strst = nd.InnerText;
                    // Status 0 maps to 1 and 1 maps to 3; anything else, including empty, maps to
                    // 4.
                    if (strst == "0")
                        strst = "1";
                    else if (strst == "1")
                        strst = "3";
                    else
                        strst = "4";

                    fileContent += strst;
                    fileContent += "\n";
                    nodePos++;
                    continue;
                }
                else if (nodePos == 1)
                {
                    //写入错误信息
                    if (strst == "4")
                    {
                        // Error text is written as its own line only for unknown status 4; for
                        // other statuses the second parameter is dropped.
                        fileContent += nd.InnerText;
                        fileContent += "\n";
                    }
                    nodePos++;
                    continue;
                }
                else if (nodePos >= 2 && nodePos < 4)
                {
                    nodePos++;
                    continue;
                }

                // Each data parameter must carry the name, unit and type attributes, otherwise
                // .Value on a null attribute throws.
                strName = nd.Attributes["名称"].Value;
                strUnit = nd.Attributes["单位"].Value;
                strType = nd.Attributes["类型"].Value;
                strValue = nd.InnerText;

                fileContent += strDataLineFlag;

                // Type 1 maps to Int32, 2 to Int64, 3 to Float and 5 to Percent; any other code,
                // including 4, is written as string.
                if (strType == "1")
                    fileContent += strInt32Flag;
                else if (strType == "2")
                    fileContent += strInt64Flag;
                else if (strType == "3")
                    fileContent += strFloatFlag;
                else if (strType == "5")
                    fileContent += strPercentFlag;
                else
                    fileContent += strStringFlag;

                // A parameter with unit MB, name Mem, type 1 and value 512 produces
                // "<$data_line$><$Int$><$Unit$>MB:Mem=512".
                fileContent += strUnitFlag;
                fileContent += strUnit;
                fileContent += ":";
                fileContent += strName;
                fileContent += "=";
                fileContent += strValue;
                fileContent += "\n";
                nodePos++;
            }
            // The end marker has no trailing newline, so the next appended block starts on the
            // same line.
            fileContent += strLasFlag;

            string fileName = "";
            string strKey = "SOFTWARE\\TorraNex\\Business Monitor Portal";
            RegistryKey proKey = Registry.LocalMachine.OpenSubKey(strKey);
            if (proKey != null)
            {
                fileName = proKey.GetValue("ProxyInstallPath", "").ToString();
                proKey.Close();
            }
            else
            {
                strKey = "SOFTWARE\\Wow6432Node\\TorraNex\\Business Monitor Portal";
                proKey = Registry.LocalMachine.OpenSubKey(strKey);
                if (proKey != null)
                {
                    fileName = proKey.GetValue("ProxyInstallPath", "").ToString();
                    proKey.Close();
                }
            }

            // Output goes to Temp\InPutFile.txt under the install folder found by the same
            // registry lookup.
            fileName += "\\Temp\\InPutFile.txt";

            //write mode for open
            bool WriteSuccess = true;
            // The loop repeats only after an IOException, waiting one second each time with no
            // retry limit; other exceptions leave the method.
            while (WriteSuccess)
            {
                WriteSuccess = false;
                try
                {
                    FileInfo outFile = new FileInfo(fileName);
                    // The file is never created here; a missing file returns its path with an
                    // error message instead.
                    if (!outFile.Exists)
                    {
                        userfulStr += fileName;
                        userfulStr += " file not exists";
                        return userfulStr;
                    }

                    // Opens in append mode with the system default encoding, so earlier blocks are
                    // kept.
                    using (StreamWriter sws = new StreamWriter(fileName, true, Encoding.Default))
                    {
                        sws.Write(fileContent);
                        sws.Flush();
                        sws.Close();
                    }
                }
                catch (IOException ex)
                {
                    Thread.Sleep(1000);
                    WriteSuccess = true;
                }
            }
            // Reached only after a successful write, so userfulStr is still empty here.
            return userfulStr;
        }
    }
}
