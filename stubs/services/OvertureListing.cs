// Replaces the Overture Maps bucket listing (overturemaps-us-west-2.s3.amazonaws.com/?list-type=2&prefix=&delimiter=/):
// an S3 ListObjectsV2 answer over the data set's copy of the bucket (the folder overturemaps-us-west-2), its
// sub-folders under prefix as CommonPrefixes and its files as Contents.
using System.Net;
using System.Security;
using System.Text;

namespace BrabeVik.Services;

internal static class OvertureListing
{
    const string Bucket = "overturemaps-us-west-2";

    public static void Answer(HttpListenerContext ctx, string path, string dataDir)
    {
        var q = ctx.Request.QueryString;
        string prefix = q["prefix"] ?? "";
        if (path != "/" || q["list-type"] != "2" || q["delimiter"] != "/" || prefix.Contains(".."))
        {
            SiteServices.Send(ctx, 400, "application/xml", "<Error><Code>InvalidRequest</Code></Error>");
            return;
        }
        string dir = Path.Combine(dataDir, Bucket, prefix);
        var folders = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(d => prefix + Path.GetFileName(d) + "/").Order().ToList() : new List<string>();
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir).Select(f => prefix + Path.GetFileName(f)).Order().ToList() : new List<string>();
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ListBucketResult>");
        sb.Append($"<Name>{Bucket}</Name><Prefix>{SecurityElement.Escape(prefix)}</Prefix><KeyCount>{folders.Count + files.Count}</KeyCount>");
        // MaxKeys and IsTruncated are fixed and any continuation-token is ignored, so all entries
        // come in one answer, while S3 pages at 1000 keys.
        sb.Append("<MaxKeys>1000</MaxKeys><Delimiter>/</Delimiter><IsTruncated>false</IsTruncated>");
        // Contents give only Key and Size, without the LastModified, ETag and StorageClass that S3
        // adds.
        foreach (var f in files) sb.Append($"<Contents><Key>{SecurityElement.Escape(f)}</Key><Size>{new FileInfo(Path.Combine(dataDir, Bucket, f)).Length}</Size></Contents>");
        foreach (var f in folders) sb.Append($"<CommonPrefixes><Prefix>{SecurityElement.Escape(f)}</Prefix></CommonPrefixes>");
        SiteServices.Send(ctx, 200, "application/xml", sb.Append("</ListBucketResult>").ToString());
    }
}
