/*
 * Writes timestamped, tab-separated trace records to a per-run file in a "tracefiles" folder
 * beside the application, through one lazily created instance. The constructor builds the file
 * name from the start time and opens a shared static writer. If the folder is missing or the file
 * cannot be opened, the writer stays null and every trace call silently does nothing. Levels are
 * written as integers, and no call filters by level.
 */
using System;
using System.IO;

/// <summary>
/// Values rise with severity, and NONE sits above FATAL at 1000.
/// </summary>
public enum TraceLevel
{
    /// <summary>
    /// 残らない
    /// </summary>
    NONE = 1000,

    FATAL = 900,

    ERROR = 800,

    /// <summary>
    /// 警告
    /// </summary>
    WARNING = 700,

    /// <summary>
    /// 通常
    /// </summary>
    NORMAL = 600,

    /// <summary>
    /// デバッグ情報
    /// </summary>
    DEBUG = 400,

    /// <summary>
    /// さらに詳細なデバッグ情報
    /// </summary>
    DEBUG_VERBOSE = 100,

    /// <summary>
    /// 全てのログを出力
    /// </summary>
    ALL = 0
}

public class Trace
{
    /// <summary>
    /// Singletonを実現するための変数
    /// </summary>
    private static Trace _instance;

    /// <summary>
    /// Singletonコンストラクタ
    /// </summary>
    private Trace()
    {

        // The trailing backslash matters because the file name is appended by plain string
        // concatenation.
        trace_file_name = System.AppDomain.CurrentDomain.BaseDirectory + @"tracefiles\";
        if (!System.IO.Directory.Exists(trace_file_name))
        {
            //”tracefiles’フォルダがなければ 
            return;
        }

        DateTime t = DateTime.Now;
        // The timestamp has one-second resolution, so the name ends in a form like "_HHmmss
        // trace.txt".
        trace_file_name = trace_file_name + t.ToString("yyyyMMdd_HHmmss") + " trace.txt";

        try
        {
            tracefile = new StreamWriter(trace_file_name);
            // AutoFlush pushes each record to disk right away, since the writer is otherwise only
            // closed in the finalizer.
            tracefile.AutoFlush = true;
            tracefile.WriteLine("Time\tTrace level\tTrace");
        }
        catch
        {
            //マルチユーザーのサーバーなどで、書き込み権限がなかったりする
            //lock中のLOGが記載されているとおかしくなったりするので
            //何もしない
        }
        
    }

    ~Trace()
    {
        if (tracefile != null)
        {
            try
            {
                tracefile.Close();
            }
            catch
            {
                //マルチユーザーのサーバーなどで、書き込み権限がなかったりする
                //lock中のLOGが記載されているとおかしくなったりするので
                //何もしない
            }

        }
    }

    private static string trace_file_name;
    private static System.IO.StreamWriter tracefile;


    /// <summary>
    /// SingletonのTraceクラスのインスタンスを返す
    /// </summary>
    public static Trace Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new Trace();
            }
            return _instance;
        }
    }

    /// <summary>
    /// トレースを追加します
    /// </summary>
    /// <param name="msg">メッセージ文字列</param>
    /// <param name="_trace_level">レベル</param>
    public void AddTrace(string msg, TraceLevel _trace_level)
    {
        // The cast logs the enum's numeric value, so WARNING appears as 700.
        AddTrace(msg, (int)_trace_level);
    }

    /// <summary>
    /// トレースを追加します
    /// </summary>
    /// <param name="msg">メッセージ文字列</param>
    /// <param name="trace_level">レベル</param>
    public void AddTrace(string msg, int trace_level)
    {
        try
        {
            // Write adds no newline, so the next record continues on the same line.
            tracefile.Write(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + trace_level + "\t" + msg);
        }
        catch
        {
            //楽なので汚いけど
        }
    }

    /// <summary>
    /// トレースを追加します
    /// </summary>
    /// <param name="msg">メッセージ文字列</param>
    /// <param name="_trace_level">レベル</param>
    public void AddTraceLine(string msg, TraceLevel _trace_level)
    {
        AddTraceLine(msg, (int)_trace_level);
    }

    public void AddTraceLine(string msg)
    {
        // The level defaults to NORMAL, so AddTraceLine("x") writes the time, then 600, then x.
        AddTraceLine(msg, TraceLevel.NORMAL);
    }

    /// <summary>
    /// トレースを追加します
    /// </summary>
    /// <param name="msg">メッセージ文字列</param>
    /// <param name="trace_level">レベル</param>
    public void AddTraceLine(string msg, int trace_level)
    {
        try
        {
            tracefile.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + trace_level + "\t" + msg);
        }
        catch
        {
            //楽なので汚いけど
        }
    }
}
