using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DrariRio.Configuration;

namespace DrariRio.Services
{
    public sealed class FtpService
    {
        private readonly FtpConfiguration configuration;

        public FtpService(FtpConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public async Task<string> DownloadTextAsync(string uri, CancellationToken cancellationToken)
        {
            using (var response = await GetResponseAsync(uri, WebRequestMethods.Ftp.DownloadFile, cancellationToken))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return await reader.ReadToEndAsync();
            }
        }

        public async Task DownloadFileAsync(string uri, string destination, long expectedBytes, IProgress<long>? progress, CancellationToken cancellationToken)
        {
            using (var response = await GetResponseAsync(uri, WebRequestMethods.Ftp.DownloadFile, cancellationToken))
            using (var source = response.GetResponseStream())
            using (var target = File.Create(destination))
            {
                var buffer = new byte[81920];
                long bytes = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await target.WriteAsync(buffer, 0, read, cancellationToken);
                    bytes += read;
                    progress?.Report(bytes);
                }
            }
        }

        public async Task<long> GetFileSizeAsync(string uri)
        {
            using (var response = await GetResponseAsync(uri, WebRequestMethods.Ftp.GetFileSize, CancellationToken.None))
            {
                return response.ContentLength;
            }
        }

        public async Task<IList<string>> ListDirectoryAsync(string uri, CancellationToken cancellationToken)
        {
            var names = new List<string>();
            using (var response = await GetResponseAsync(uri, WebRequestMethods.Ftp.ListDirectory, cancellationToken))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    names.Add(line);
                }
            }

            return names;
        }

        private async Task<FtpWebResponse> GetResponseAsync(string uri, string method, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = new NetworkCredential(configuration.Username, configuration.Password);
            request.UsePassive = configuration.UsePassive;
            request.EnableSsl = configuration.EnableSsl;
            using (cancellationToken.Register(request.Abort))
            {
                return (FtpWebResponse)await request.GetResponseAsync();
            }
        }
    }
}
