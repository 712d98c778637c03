/*
 * Shares one session per URL among all viewers with a use count: Acquire creates or reuses a
 * session and counts up, Release counts down and disposes at zero. Every access to the dictionary
 * and to a session's count happens under its lock, so sessions cannot be disposed while another
 * call uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalsaLor
{
public static class V380Hub
{
    private static readonly Dictionary<string, V380Session> sessions = new Dictionary<string, V380Session>();
    public static string Acquire(string url)
    {
        V380Session session;
        lock (sessions)
        {
            if (!sessions.TryGetValue(url, out session))
            {
                session = new V380Session(url);
                sessions.Add(url, session);
            }
            session.Users++;
            return session.Address;
        }
    }
    public static void SendPtz(string url, double x, double y)
    {
        V380Session session;
        lock (sessions)
        {
            if (!sessions.TryGetValue(url, out session)) throw new System.IO.IOException("V380-Livebild zuerst verbinden.");
            // Sending under the dictionary lock keeps Release from disposing the session
            // mid-command.
            session.SendPtz(x, y);
        }
    }
    private static readonly SemaphoreSlim motor = new SemaphoreSlim(1, 1);
    /// <summary>
    /// The motor semaphore runs one pulse at a time; the duration is clamped to 60-500 ms, e.g.
    /// 1000 becomes 500. The stop command is always attempted, and the semaphore is released even
    /// if that stop throws.
    /// </summary>
    public static async Task PulsePtz(string url, double x, double y, int milliseconds = 220)
    {
        await motor.WaitAsync();
        try
        {
            SendPtz(url, x, y);
            await Task.Delay(Math.Max(60, Math.Min(500, milliseconds)));
        }
        finally
        {
            try { SendPtz(url, 0, 0); }
            finally { motor.Release(); }
        }
    }
    public static string Error(string url)
    {
        V380Session session;
        lock (sessions)
            return sessions.TryGetValue(url, out session) ? session.Error : "";
    }

    public static double FrameRate(string url)
    {
        V380Session session;
        lock (sessions)
            return sessions.TryGetValue(url, out session) ? session.FrameRate : 15;
    }

    public static string Diagnostic()
    {
        lock (sessions)
            return "Shared V380 camera connections: " + sessions.Count +
                "; video bytes: " + sessions.Values.Sum(s => s.VideoBytes);
    }
    public static void Release(string url)
    {
        V380Session session;
        lock (sessions)
        {
            // Releasing an unknown URL does nothing.
            if (!sessions.TryGetValue(url, out session)) return;
            if (--session.Users <= 0)
            {
                sessions.Remove(url);
                session.Dispose();
            }
        }
    }
    public static void StopAll()
    {
        lock (sessions)
        {
            foreach (V380Session session in sessions.Values)
                session.Dispose();
            sessions.Clear();
        }
    }
}
}
