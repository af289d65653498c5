// Stand-in for the NativeShare plugin: the share is recorded and printed, nothing is sent.
using System;
using System.Collections.Generic;

public class NativeShare
{
    public static NativeShare LastShared;
    public readonly List<string> files = new List<string>();
    public string subject = "", text = "";

    public NativeShare AddFile(string filePath, string mime = null) { files.Add(filePath); return this; }
    public NativeShare SetSubject(string subject) { this.subject = subject; return this; }
    public NativeShare SetText(string text) { this.text = text; return this; }

    public void Share()
    {
        LastShared = this;
        Console.WriteLine("[Share] " + subject + " | " + text + " | " + string.Join(", ", files));
    }
}
