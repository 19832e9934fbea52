/*
 * Stand-in for Limilabs' Ftp.dll, which is not served here. It holds only the members that Raven
 * Update calls and hands the real work to FluentFTP. Server and network failures reach the caller
 * as FtpException with the underlying message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FluentFTP;

namespace Limilabs.FTP
{
    public static class Log
    {
        /// <summary>
        /// When set, each FTP client made afterwards writes its log as Trace lines.
        /// </summary>
        public static bool Enabled { get; set; }
    }
}

namespace Limilabs.FTP.Client
{
    public class Ftp : IDisposable
    {
        private FtpClient client;

        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Looks the host up, so that an unknown one fails here with its own message; FluentFTP
        /// logs in as it connects, so the connection itself is made by Login.
        /// </summary>
        public void Connect(string host)
        {
            Run(() => Dns.GetHostAddresses(host));
            client = new FtpClient(host);
            if (Log.Enabled)
            {
                client.LegacyLogger = (level, message) => Trace.WriteLine(message, "FTP");
            }
        }

        public void Login(string user, string password)
        {
            client.Credentials = new NetworkCredential(user, password);
            Run(() => client.Connect());
        }

        public void Close()
        {
            Run(() => client.Disconnect());
        }

        public bool FileExists(string path)
        {
            return Run(() => client.FileExists(path));
        }

        public long GetFileSize(string path)
        {
            return Run(() => client.GetFileSize(path));
        }

        public List<FtpItem> GetList()
        {
            return GetList(null);
        }

        public List<FtpItem> GetList(string folder)
        {
            return Run(() => client.GetListing(folder)
                .Select(item => new FtpItem { Name = item.Name, IsFile = item.Type == FtpObjectType.File })
                .ToList());
        }

        public void Download(string remotePath, string localPath)
        {
            Check(Run(() => client.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None, OnProgress)) != FtpStatus.Failed, remotePath);
        }

        /// <summary>
        /// Writes the remote file from the offset on into the stream, so a partial download resumes.
        /// </summary>
        public void Download(string remotePath, long offset, Stream stream)
        {
            Check(Run(() => client.DownloadStream(stream, remotePath, offset, OnProgress)), remotePath);
        }

        public byte[] Download(string remotePath, long offset)
        {
            byte[] bytes = null;
            Check(Run(() => client.DownloadBytes(out bytes, remotePath, offset, OnProgress)), remotePath);
            return bytes;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }

        private void OnProgress(FtpProgress progress)
        {
            var handler = Progress;
            if (handler != null) handler(this, new ProgressEventArgs(progress.Progress));
        }

        private static void Check(bool done, string remotePath)
        {
            if (!done) throw new FtpException("Download failed: " + remotePath, null);
        }

        private static void Run(Action action)
        {
            Run(() => { action(); return true; });
        }

        private static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex) when (ex is FluentFTP.Exceptions.FtpException || ex is SocketException ||
                                       ex is IOException || ex is TimeoutException)
            {
                var cause = ex.GetBaseException();
                throw new FtpException(cause.Message, ex);
            }
        }
    }

    public class FtpItem
    {
        public string Name { get; set; }
        public bool IsFile { get; set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(double percentage)
        {
            Percentage = percentage;
        }

        public double Percentage { get; private set; }
    }

    public class FtpException : Exception
    {
        public FtpException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
