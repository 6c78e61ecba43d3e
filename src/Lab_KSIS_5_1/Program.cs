/*
 * Runs a single-threaded HTTP file server on localhost port 16600 that exposes a CloudDisc folder
 * under the current working directory. Main accepts one request at a time and hands it to
 * ProcessRequest, which dispatches on the HTTP method string, including custom verbs such as
 * CREATE-DIRECTORY, to handlers for download or listing, multipart upload, directory creation and
 * deletion, file deletion, copying and HEAD metadata. Each handler maps the raw URL onto CloudDisc
 * by plain string concatenation and checks InCloudDisc before writing, deleting or sending
 * anything. Handlers return 1 on success and 0 on failure, and ProcessRequest turns a 0 into a 500
 * text reply through SendResponce. Handlers write the body but do not close the response; Main
 * closes it after dispatch.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;

namespace lab_ksis_5
{
    static class Constants
    {
        public const int SizeOfBufer = 10240, SizeOfTransmitionBufer = 10;
    }

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                HttpListener HttpSender = new HttpListener();//создаём сетевое
                //настраиваем
                HttpSender.Prefixes.Add("http://localhost:16600/");
                // Start or GetContext throwing ends the whole loop through the outer catch, which
                // prints a message and then waits for Enter before exiting.
                HttpSender.Start();
                while (true)
                {

                    // GetContext blocks until a request arrives, so requests are served strictly
                    // one after another on this thread.
                    var HttpResponse = HttpSender.GetContext();
                    Console.WriteLine(HttpResponse.Request.ToString());
                    try
                    {
                        // The integer result is not used here; failures are already answered
                        // inside ProcessRequest.
                        ProcessRequest(HttpResponse);
                    }
                    catch
                    {
                        // Any exception escaping a handler, for example an IOException from
                        // File.Copy or Directory.Delete, becomes a 500 reply with the body
                        // "Exception".
                        SendResponce(HttpResponse, "Exception", 500);
                    }
                    // Closing here, after both the success and the exception path, is what
                    // finishes every response, because no handler closes it.
                    HttpResponse.Response.Close();
                }
            }
            catch
            {
                Console.WriteLine("Exception");
            }
            Console.ReadLine();
        }

        /// <summary>
        /// Returns 1 on success and 0 on failure, sending the error reply itself. For PUT and HEAD
        /// the success reply is written by the handler, and a method that matches no branch falls
        /// through to the final return 1 without writing a body.
        /// </summary>
        static int ProcessRequest(HttpListenerContext HttpResponse)
        {
            string key = HttpResponse.Request.HttpMethod;
            string Address = HttpResponse.Request.RawUrl;
            key = AbsoluteToRelative(key);
            if (key == "GET")
            {
                if (SendFile(HttpResponse, Address) != 1)
                {
                    // A 0 from SendFile covers a path outside CloudDisc, a missing file or
                    // directory, and a failed write of the body.
                    SendResponce(HttpResponse, "Failed to send file", 500);
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else if (key == "PUT")
            {
                // On success GetFile has already sent its own "loaded" reply, so this branch only
                // handles failure and then falls through to the final return 1.
                if (GetFile(HttpResponse, Address) == 0)
                {
                    SendResponce(HttpResponse, "Failed to load file", 500);
                    return 0;
                }
            }
            else if (key == "CREATE-DIRECTORY")
            {
                if (CreateDirectory(HttpResponse, Address) == 1)
                {
                    SendResponce(HttpResponse, "Created directory: " + Address, 200);
                    return 1;
                }
                else
                {
                    SendResponce(HttpResponse, "Failed to create directory", 500);
                    return 0;
                }
            }
            else if (key == "DELETE")
            {
                if (DeleteFile(HttpResponse, Address) == 0)
                {
                    SendResponce(HttpResponse, "Failed to delete file", 500);
                    return 0;
                }
                else
                {
                    SendResponce(HttpResponse, "Deleted file: " + Address, 200);
                    return 1;
                }
            }
            else if (key == "DELETE-DIRECTORY")
            {
                // Refuses to remove the CloudDisc root itself. For a URL of "/", the relative path
                // from the root to root + "/" is ".", so the request is rejected before
                // DeleteDirectory is called.
                if (Path.GetRelativePath(Directory.GetCurrentDirectory() + @"/CloudDisc", Directory.GetCurrentDirectory() + @"/CloudDisc" + Address) == ".")
                {
                    SendResponce(HttpResponse, "Insufficient permissions", 500);
                    return 0;
                }
                if (DeleteDirectory(HttpResponse, Address) == 0)
                {
                    SendResponce(HttpResponse, "Failed to delete directory", 500);
                    return 0;
                }
                else
                {
                    SendResponce(HttpResponse, "Deleted directory: " + Address, 200);
                    return 1;
                }
            }
            else if (key == "COPY-FILE-FROM-TO")
            {
                //последним должен быть адрес места назначения
                Address = Address.Replace("...", " ");
                // The URL carries both paths joined by "...". For example "/a/b.txt.../docs"
                // becomes "/a/b.txt /docs" and splits into source "/a/b.txt" and destination
                // directory "/docs". Pieces after the second are ignored.
                string[] temp = Address.Split(' ');
                // The length check comes first, so a URL without the separator never indexes
                // temp[1].
                if (temp.Length < 2 || CopyFile(HttpResponse, temp[0], temp[1]) == 0)
                {
                    SendResponce(HttpResponse, "Failed to copy file", 500);
                    return 0;
                }
                else
                {
                    SendResponce(HttpResponse, "Copied " + temp[0] + " to directory: " + temp[1], 200);
                    return 1;
                }

            }
            else if (key == "HEAD")
            {
                // On success GetInformation has already written headers with an empty body, so
                // only failure is answered here.
                if (GetInformation(HttpResponse, Address) == 0)
                {
                    SendResponce(HttpResponse, "", 500);
                    return 0;
                }                
            }
            return 1;
        }

        /// <summary> 
        /// Загружает файл на сервер
        /// </summary>
        static int GetFile(HttpListenerContext HttpResponse, string DirectoryName)
        {
            string Address = Directory.GetCurrentDirectory() + @"/CloudDisc" + DirectoryName;
            if (Directory.Exists(Address))
            {
                // The whole body is read into memory at once, sized from the declared
                // Content-Length.
                byte[] buffer = new byte[HttpResponse.Request.ContentLength64];
                HttpResponse.Request.InputStream.ReadExactly(buffer, 0, buffer.Length);
                // Latin1 maps each byte to exactly one char and back, so the string searches below
                // can run on text while the file bytes still round-trip unchanged at the write.
                string ServerData = System.Text.Encoding.Latin1.GetString(buffer);
                int temp = ServerData.IndexOf("name=\"");
                // The stored name is the text between the first name=" and the following ";. For
                // example, form-data; name="a.txt"; filename="x" yields "a.txt", which is later
                // appended to the directory path with no separator added, so a URL like "/docs/"
                // is expected.
                string NameFile = ServerData.Substring(temp + 6);             
                if (!(temp < NameFile.Length))
                {
                    return 0;
                }
                temp = NameFile.IndexOf("\";");
                if (temp < 0)
                {
                    return 0;
                }
                NameFile = NameFile.Substring(0, temp);
                int head = ServerData.IndexOf("Content-Type:");
                if (head < 0)
                {
                    return 0;
                }
                // The file content starts right after the blank line that ends the part headers
                // following Content-Type.
                head = ServerData.IndexOf("\r\n\r\n", head);
                head += 4;
                if (head < ServerData.Length && InCloudDisc(Address + NameFile))
                {
                    ServerData = ServerData.Substring(head);
                    // The last CRLF followed by dashes is taken as the closing boundary, so
                    // everything before it is the file content.
                    head = ServerData.LastIndexOf("\r\n-----");
                    if (head < 0)
                    {
                        return 0;
                    }
                    ServerData = ServerData.Substring(0, head);
                    // Overwrites any existing file with the same name.
                    File.WriteAllBytes(Address + NameFile, System.Text.Encoding.Latin1.GetBytes(ServerData));
                    SendResponce(HttpResponse, "File " + NameFile + " loaded", 200);
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Maps the extension after the last dot to a MIME type and falls back to text/html. The
        /// match is case sensitive, so ".PNG" or ".jpg" also get text/html. With no dot, or a dot
        /// only at index 0, temp stays 0 and the fallback applies. For "/v1.2/readme" the last dot
        /// gives ".2/readme", which is not in the list.
        /// </summary>
        static string GetContentType(string FileName)
        {
            int temp = 0;
            for (int i = 0; i < FileName.Length; ++i)
            {
                if (FileName[i] == '.')
                    temp = i;
            }
            if (temp != 0)
            {
                string buffer = FileName.Substring(temp);
                if (buffer == ".txt")
                {
                    return "text/plain";
                }
                else if (buffer == ".html")
                {
                    return "text/html";
                }
                else if (buffer == ".exe")
                {
                    return "application/octet-stream";
                }
                else if (buffer == ".json")
                {
                    return "application/json";
                }
                else if (buffer == ".pdf")
                {
                    return "application/pdf";
                }
                else if (buffer == ".png")
                {
                    return "image/png";
                }
                else if (buffer == ".jpeg")
                {
                    return "image/jpeg";
                }
                else if (buffer == ".gif")
                {
                    return "image/gif";
                }
                else return "text/html";
            }
            else
            {
                return "text/html";
            }
        }

        /// <summary> 
        /// Посылает клиенту информацию об объекте (файле или папке)
        /// </summary>
        static int GetInformation(HttpListenerContext HttpResponse, string FileName)
        {
            string FileNAddress = Directory.GetCurrentDirectory() + @"/CloudDisc" + FileName;
            if (InCloudDisc(FileNAddress) && File.Exists(FileNAddress))
            {
                HttpResponse.Response.StatusCode = 200;
                HttpResponse.Response.ContentType = GetContentType(FileName);
                byte[] buffer = new byte[1];
                FileInfo inf;
                try
                {
                    inf = new FileInfo(FileNAddress);
                    HttpResponse.Response.ContentLength64 = inf.Length;
                    // A zero-length write leaves the body empty while the headers, including the
                    // file length, are sent on Flush.
                    HttpResponse.Response.OutputStream.Write(buffer, 0, 0);
                    HttpResponse.Response.OutputStream.Flush();
                }
                catch
                {
                    Console.WriteLine("Sending error");
                    return 0;
                }
            }
            else
            {
                return 0;
            }
            return 1;
        }
        /// <summary> 
        /// Копирует файл по фиксированному адресу в новый фиксированный адрес
        /// переписывая файл с одинаковым названием, если он есть
        /// </summary>
        static int CopyFile(HttpListenerContext HttpResponse, string FileSourceName, string DirectoryDestinationName)
        {
            string Address = Directory.GetCurrentDirectory() + @"/CloudDisc";
            if (InCloudDisc(Address + FileSourceName) && InCloudDisc(Address + DirectoryDestinationName) && File.Exists(Address + FileSourceName) && Directory.Exists(Address + DirectoryDestinationName))
            {
                File.Copy(Address + FileSourceName, Address + DirectoryDestinationName + FileSourceName.Substring(FileSourceName.LastIndexOf('/')), true);
            }
            else
            {
                return 0;
            }
            return 1;
        }
        /// <summary> 
        /// Удаляет директорию по фиксированному адресу
        /// рекурсивно со всем содержимым
        /// </summary>
        static int DeleteDirectory(HttpListenerContext HttpResponse, string DirectoryName)
        {
            //добавляется "/" не случайно, необходимо для Windows
            string Address = Directory.GetCurrentDirectory() + @"/CloudDisc" + DirectoryName;
            if (InCloudDisc(Address) && Directory.Exists(Address))
            {
                // The recursive flag removes all contents, and the root itself is already excluded
                // by the check in ProcessRequest.
                Directory.Delete(Address, true);
            }
            else
            {
                return 0;
            }
            return 1;
        }

        /// <summary> 
        /// Создаёт директорию по фиксированному адресу
        /// </summary>
        static int CreateDirectory(HttpListenerContext HttpResponse, string DirectoryName)
        {
            //добавляется "/" не случайно, необходимо для Windows
            string Address = Directory.GetCurrentDirectory() + @"/CloudDisc" + DirectoryName;
            // An existing directory counts as failure, so repeating the same request returns 0 and
            // a 500 reply.
            if (!InCloudDisc(Address) || Directory.Exists(Address))
            {
                return 0;
            }
            else
            {
                // Missing intermediate directories are created as well, as
                // Directory.CreateDirectory does.
                Directory.CreateDirectory(Address);
            }
            return 1;
        }
        /// <summary> 
        /// Удаляет файл по фиксированному адресу
        /// </summary>
        static int DeleteFile(HttpListenerContext HttpResponse, string FileName)
        {
            string Address = Directory.GetCurrentDirectory() + @"/CloudDisc" + FileName;
            if (InCloudDisc(Address) && File.Exists(Address))
            {
                File.Delete(Address);
            }
            else
            {
                return 0;
            }
            return 1;
        }

        /// <summary> 
        /// Посылает файл с искомого адреса клиенту,
        /// при отсутствии файла по такому адресу, 
        /// посылает клиенту содержимое директории.
        /// </summary>
        static int SendFile(HttpListenerContext HttpResponse, string FileName)
        {
            string Address = Directory.GetCurrentDirectory() + @"/CloudDisc" + FileName;
            if (!InCloudDisc(Address))
            {
                return 0;
            }
            if (File.Exists(Address))
            {
                // The whole file is loaded into memory, so its length is known for Content-Length
                // before any byte is written.
                byte[] buffer = File.ReadAllBytes(Address);
                try
                {
                    HttpResponse.Response.StatusCode = 200;
                    HttpResponse.Response.ContentType = GetContentType(FileName);
                    HttpResponse.Response.ContentLength64 = buffer.Length;
                    HttpResponse.Response.OutputStream.Write(buffer, 0, buffer.Length);
                    HttpResponse.Response.OutputStream.Flush();
                }
                catch
                {
                    return 0;
                }
            }
            else
            {
                if (Directory.Exists(Address))
                {
                    HttpResponse.Response.StatusCode = 200;
                    HttpResponse.Response.ContentType = "text/html";
                    string DirectoryAddress = Directory.GetCurrentDirectory() + @"/CloudDisc";
                    string buffer = "";
                    string[] Files = Directory.GetFiles(Address);
                    string[] Directories = Directory.GetDirectories(Address);
                    for (int i = 0; i < Directories.Length; ++i)
                    {
                        // Removing the absolute CloudDisc prefix leaves paths relative to the
                        // root, such as "/docs/a.txt", so the listing does not reveal the server's
                        // own directory.
                        Directories[i] = Directories[i].Replace(DirectoryAddress, "");
                        // Subdirectories are listed before files, each entry followed by an HTML
                        // line break.
                        buffer += "Directory - " + Directories[i] + "<br>";
                    }
                    for (int i = 0; i < Files.Length; ++i)
                    {
                        Files[i] = Files[i].Replace(DirectoryAddress, "");
                        buffer += "File - " + Files[i] + "<br>";
                    }
                    try
                    {
                        if (buffer.Length == 0) { buffer = "Empty"; }
                        HttpResponse.Response.ContentLength64 = buffer.Length;
                        // ASCII gives one byte per char, so buffer.Length matches the byte count
                        // that was declared; non-ASCII characters in names become '?'.
                        HttpResponse.Response.OutputStream.Write(System.Text.Encoding.ASCII.GetBytes(buffer), 0, buffer.Length);
                        HttpResponse.Response.OutputStream.Flush();
                    }
                    catch
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
            return 1;
        }
        /// <summary> 
        /// Формирует и отсылает Http-ответ
        /// </summary>
        /// <param name="ResponceText">
        /// Текст ответа клиенту
        /// </param>
        /// <param name="ResponceCode">
        /// Код результата выполнения операции на сервере
        /// </param>
        static int SendResponce(HttpListenerContext HttpResponse, string ResponceText, int ResponceCode)
        {
            try
            {
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(ResponceText);
                HttpResponse.Response.StatusCode = ResponceCode;
                HttpResponse.Response.ContentType = "multipart/form-data";
                HttpResponse.Response.ContentLength64 = buffer.Length;
                HttpResponse.Response.OutputStream.Write(buffer, 0, buffer.Length);
                HttpResponse.Response.OutputStream.Flush();
            }
            catch
            {
                return 0;
            }
            return 1;
        }

        /// <summary> 
        /// Проверяет, что адрес не выходит за пределы папки CloudDisc
        /// </summary>
        static bool InCloudDisc(string Address)
        {
            string Relative = Path.GetRelativePath(Directory.GetCurrentDirectory() + @"/CloudDisc", Address);
            // Checking both ".." and "../" with the native separator rejects the parent itself as
            // well as anything under it, while a name that merely begins with two dots, such as
            // "..data", is still accepted.
            return Relative != ".." && !Relative.StartsWith(".." + Path.DirectorySeparatorChar);
        }

        /// <summary> 
        /// Необходима для преобразования адреса в формате URI(абсолютного) в формат URL(относительного)
        /// </summary>
        static string AbsoluteToRelative(string URIStr)
        {
            Regex PloshAdress = new Regex(@"(https?:\/\/)([A-z]*[.][A-z]*)*");
            MatchCollection matches = PloshAdress.Matches(URIStr);
            if (matches.Count != 0)
            {
                string URLStr = matches[0].Value;
                return URIStr.Replace(URLStr, "");
            }
            return URIStr;
        }
    }
}
