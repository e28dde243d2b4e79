// Stand-in for the feedback service (feedback.example), which can't be had here: it listens on
// the address given as its argument, prints the body of each POST as one line and answers 200.
using System;
using System.IO;
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
while (true) {
    var context = listener.GetContext();
    if (context.Request.HttpMethod == "POST") {
        using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
        Console.WriteLine(reader.ReadToEnd());
    }
    context.Response.Close();
}
