/*
 * Catches any exception thrown by later middleware in the request pipeline, appends a JSON record
 * of the request and the error to a per-day file, and replies with a generic 500 JSON body when
 * the response has not yet started. Invoke reads the request body before passing control on, so
 * the body is still available for the record if a later step fails. The extension method registers
 * the middleware, and it only sees exceptions from components registered after it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace Utility.Middlewares;

public class ExceptionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly string _logFolder;
    // Appends to the day's file are taken one at a time, so two failing requests never open it together.
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    public ExceptionMiddleware(RequestDelegate next)
    {
        _next = next;

        // The folder is resolved against the process working directory once per middleware
        // instance, and it is created if it does not exist.
        _logFolder = Path.Combine(Directory.GetCurrentDirectory(), "Exception");

        if (!Directory.Exists(_logFolder))
            Directory.CreateDirectory(_logFolder);
    }

    public async Task Invoke(HttpContext context)
    {
        // The body stays empty when there is no positive Content-Length, when the stream cannot
        // seek, or when the read itself throws, because that exception is caught below.
        string body = "";

        try
        {
            // IMPORTANT: Enable request rewinding
            context.Request.EnableBuffering();

            // A null ContentLength, as with chunked uploads, fails this test, so such bodies are
            // never captured.
            if (context.Request.ContentLength > 0 && context.Request.Body.CanSeek)
            {
                context.Request.Body.Position = 0;

                // leaveOpen keeps the request stream open when the reader is disposed, because
                // later handlers still read it.
                using var reader = new StreamReader(
                    context.Request.Body,
                    System.Text.Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true,
                    bufferSize: 1024,
                    leaveOpen: true
                );

                body = await reader.ReadToEndAsync();

                // Rewinding again lets the next middleware read the body from the start.
                context.Request.Body.Position = 0;
            }

            await _next(context);
        }
        catch (Exception ex)
        {
            var log = new
            {
                Time = DateTime.UtcNow,
                Path = context.Request.Path,
                // Credential fields and an ?access_token are masked as in the trace log.
                QueryString = LoggingMiddleware.Redact(context.Request.QueryString.ToString()),
                Body = LoggingMiddleware.Redact(body),
                IP = context.Connection.RemoteIpAddress?.ToString(),
                Status = ex.Message,
                Trace = ex.StackTrace,
            };

            // The name uses the UTC date, so records written after UTC midnight go to the next
            // day's file.
            string logFile = Path.Combine(
                _logFolder,
                $"exception_{DateTime.UtcNow:yyyyMMdd}.json"
            );

            await _fileLock.WaitAsync();
            try
            {
                // Each record is indented JSON followed by a newline, so the file holds
                // concatenated objects rather than one JSON array.
                await File.AppendAllTextAsync(
                    logFile,
                    JsonSerializer.Serialize(log,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }) + Environment.NewLine
                );
            }
            finally
            {
                _fileLock.Release();
            }

            // Once headers are sent the status can no longer change, so only the file record is
            // written and the exception is still swallowed.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = 500;
                context.Response.ContentType = "application/json";

                await context.Response.WriteAsJsonAsync(new
                {
                    Time = DateTime.UtcNow,
                    Error = "Internal Server Error"
                });
            }
        }
    }
}

public static class ExceptionMiddlewareExtensions
{
    public static IApplicationBuilder UseExceptionMiddleware(
        this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<ExceptionMiddleware>();
    }
}
