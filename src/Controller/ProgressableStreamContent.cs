/*
 * Wraps another HttpContent so that an upload reports progress. It copies the inner content's
 * headers, then streams the inner body to the request in fixed-size chunks. After each chunk it
 * calls the progress callback with the bytes read so far and the total length. The total comes
 * from the inner Content-Length, and disposing the wrapper disposes the wrapped content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyritor.Controller;

internal class ProgressableStreamContent : HttpContent
{
    /// <summary>
    /// 20 KB, the size of each read and of each progress step.
    /// </summary>
    private const int DEFAULT_BUFFER_SIZE = 20480;

    private readonly int m_bufferSize;

    private readonly HttpContent m_content;

    private readonly Action<long, long> m_progress;

    public ProgressableStreamContent(HttpContent content, Action<long, long> progress)
        : this(content, DEFAULT_BUFFER_SIZE, progress)
    {
    }

    public ProgressableStreamContent(HttpContent content, int bufferSize, Action<long, long> progress)
    {
        if (bufferSize <= 0)
        {
            throw new ArgumentOutOfRangeException("bufferSize");
        }

        m_content = content ?? throw new ArgumentNullException("content");
        m_bufferSize = bufferSize;
        m_progress = progress;
        // Headers are copied once here, so later changes to the inner content's headers are not
        // seen.
        foreach (KeyValuePair<string, IEnumerable<string>> header in content.Headers)
        {
            Headers.Add(header.Key, header.Value);
        }
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        return Task.Run(async delegate
        {
            byte[] buffer = new byte[m_bufferSize];
            // size stays 0 when the inner length is unknown, so the callback then gets 0 as its
            // total. A 50000-byte body reports 20480, 40960 and then 50000, each out of 50000.
            TryComputeLength(out var size);
            long uploaded = 0L;
            using (Stream source = await m_content.ReadAsStreamAsync())
            {
                while (true)
                {
                    int read = source.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        break;
                    }

                    uploaded += read;
                    // Progress is reported before the chunk is written, so the count can run one
                    // chunk ahead of the bytes actually written.
                    m_progress?.Invoke(uploaded, size);
                    stream.Write(buffer, 0, read);
                    stream.Flush();
                }
            }

            stream.Flush();
        });
    }

    protected override bool TryComputeLength(out long length)
    {
        // With no inner length the length is unknown, and the body is sent without one.
        length = m_content.Headers.ContentLength.GetValueOrDefault();
        return m_content.Headers.ContentLength.HasValue;
    }

    /// <summary>
    /// The wrapper owns the inner content and disposes it along with itself.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            m_content.Dispose();
        }

        base.Dispose(disposing);
    }
}
