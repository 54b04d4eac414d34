/*
 * Uploads a file, byte array or stream to Amazon S3 through the multipart upload API, signing each
 * request with AWS Signature Version 4. Bucket, key prefix, region and access key id come from
 * DataStore.GetUploadInfo, and the signature itself is produced by DataStore.SignUpload from a
 * string to sign built here. The flow is a POST to start the upload and read its UploadId, then
 * one PUT per part that collects the ETags, then a POST that lists those ETags to complete it. The
 * cancellation token source is checked between the steps. Cancellation or any failure yields null
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using CaptivatePrime.Services;
using ModernHttpClient;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace CaptivatePrime.Utils{
    public class SignedUpload {
        /// <summary>
        /// Default part size of 5 * 1024 * 1024 bytes, which also sizes the reused part buffer.
        /// </summary>
        const long defaultPayloadSize = 5242880;

        /// <summary>
        /// Shared instance; the class keeps no per-upload instance state, so concurrent uploads
        /// share only the static settings below.
        /// </summary>
        public static SignedUpload Instance { get; } = new SignedUpload();

        /// <summary>
        /// The await sits inside the using, so the file stays open until the whole upload has
        /// finished.
        /// </summary>
        public async Task <string> UploadFileToS3(string fname, string fpath, UploadProgressCallback uploadProgressChangedCallback, long maxPayloadSize = defaultPayloadSize) {
            using(FileStream stream = File.OpenRead(fpath)) {
                // refresh the cancellation token source
                Helper.Instance.RefreshUploadCancellationTokenSource();
                return await UploadFileToS3(fname, stream, Helper.Instance.UploadCancellationTokenSource, uploadProgressChangedCallback, maxPayloadSize);
            }
        }

        /// <summary>
        /// Wraps the bytes in a seekable MemoryStream, so StreamLength takes the length without
        /// reading any data.
        /// </summary>
        public async Task <string> UploadFileToS3(string fname, byte[] data, UploadProgressCallback uploadProgressChangedCallback, long maxPayloadSize = defaultPayloadSize) {
            using(MemoryStream stream = new MemoryStream(data)) {
                // refresh the cancellation token source
                Helper.Instance.RefreshUploadCancellationTokenSource();
                return await UploadFileToS3(fname, stream, Helper.Instance.UploadCancellationTokenSource, uploadProgressChangedCallback, maxPayloadSize);
            }
        }

        /// <summary>
        /// Returns the object URL with the uploadId appended, or null on cancellation or error.
        /// fallbackStream serves a non-seekable source: StreamLength reads such a stream to its
        /// end, so the part data must come from a second stream holding the same bytes.
        /// </summary>
        public async Task <string> UploadFileToS3(string fname, Stream stream, CancellationTokenSource cancellationTokenSource, UploadProgressCallback uploadProgressChangedCallback, long maxPayloadSize = defaultPayloadSize, Stream fallbackStream = null) {
            try {
                JToken metaData = await DataStore.Instance.GetUploadInfo();
                // Stops before any S3 request when the metadata call fails or a cancel has already
                // been requested.
                if(cancellationTokenSource.IsCancellationRequested || metaData==null){
                    return null;
                }
                // A missing field makes SelectToken return null, and the ToString call then
                // throws; the general catch turns that into a null result.
                string awsKey = metaData.SelectToken("$.awsKey").ToString();
                string bucket = metaData.SelectToken("$.bucket").ToString();
                string key = metaData.SelectToken("$.key").ToString();
                string region = metaData.SelectToken("$.region").ToString();

                DateTime dt = DateTime.UtcNow;
                // The same dt goes into both the signature and the x-amz-date header, because the
                // two must match.
                string resp = await StartUpload(awsKey, bucket, key, region, fname, dt, cancellationTokenSource);

                if(cancellationTokenSource.IsCancellationRequested) {
                    return null;
                }

                // If the response has no UploadId element, for example an error body, Captures[0]
                // throws and the upload ends with null.
                Match m = uploadIdRegex.Match(resp);
                string uploadId = m.Groups[1].Captures[0].ToString();

                List <string> etags = new List <string>();
                DependencyService.Get <IPlatformServices>().RunGarbageCollector();
                // The length is needed first so the part count is known before any bytes are sent.
                long size = await StreamLength(stream, maxPayloadSize);
                if(fallbackStream != null) {
                    stream = fallbackStream;
                }
                long payloadSize = maxPayloadSize;
                // Example: size 12582912 with payloadSize 5242880 gives 2.4, rounded up to 3 parts
                // of 5 MiB, 5 MiB and 2 MiB. A size of 0 gives no parts, and the complete request
                // is then sent with an empty part list.
                int parts = (int)Math.Ceiling((double) size / (double) payloadSize);
                long uploadedSoFar = 0;
                byte[] buffer = new byte[payloadSize]; // reusing is necessary to prevent WinPhone from throwing OutOfMemory Exception
                for(int i = 0; i < parts; i++) {
                    if(cancellationTokenSource.IsCancellationRequested) {
                        return null;
                    }
                    // For i = 2 in the example: filePosition 10485760, nextPayloadSize
                    // min(15728640, 12582912) = 12582912, bytesCount 2097152.
                    long filePosition = i * payloadSize;
                    long nextPayloadSize = Math.Min((i + 1) * payloadSize, size);
                    long bytesCount = nextPayloadSize - filePosition;
                    // The buffer is reused for every part, and the bytes past bytesCount keep data
                    // from earlier parts. PutPart cuts the buffer down to count before hashing it.
                    // A read may return fewer bytes than asked, so it repeats until the part is full.
                    int read = 0;
                    while(read < bytesCount) {
                        int got = await stream.ReadAsync(buffer, read, (int)bytesCount - read);
                        if(got == 0) {
                            break;
                        }
                        read += got;
                    }
                    // A fresh timestamp for each part, since each part is signed separately and a
                    // long upload can outlast one timestamp.
                    dt = DateTime.UtcNow;
                    // Part numbers are 1-based, and etags keeps their order, which CompleteUpload
                    // relies on when it numbers the parts.
                    string etag = await PutPart(uploadId, i + 1, buffer, uploadedSoFar, bytesCount, size, awsKey, bucket, key, region, fname, dt, cancellationTokenSource, uploadProgressChangedCallback);
                    etags.Add(etag);
                    uploadedSoFar += bytesCount;
                }

                if(cancellationTokenSource.IsCancellationRequested) {
                    return null;
                }

                dt = DateTime.UtcNow;
                await CompleteUpload(etags, uploadId, fname, awsKey, bucket, key, region, dt, cancellationTokenSource);

                if(cancellationTokenSource.IsCancellationRequested) {
                    return null;
                }

                return Paths.getUploadHostName(bucket) + "/" + key + "/" + fname + "?uploadId=" + uploadId;
            } catch(System.Net.WebException wex) {
                using(var response = wex.Response as System.Net.HttpWebResponse) {
                    if(response != null) {
                        using(var reader = new StreamReader(response.GetResponseStream())) {
                            string temp = reader.ReadToEnd();
                        }
                    }
                    return null;
                }
            } catch(Exception ex) {
                return null;
            }
        }

        /// <summary>
        /// The initiate request has an empty body, so the payload hash is the SHA-256 of an empty
        /// string. The raw response text is returned whatever the status code; the UploadId regex
        /// in the caller decides whether the upload goes on.
        /// </summary>
        async Task <string> StartUpload(string awsKey, string bucket, string key, string region, string filename, DateTime dt, CancellationTokenSource cancellationTokenSource) {
            string encodedPayload = SHA256("");
            string canonicalRequest = CanonicalRequest(encodedPayload, bucket, key, Uri.EscapeDataString(filename), dt);
            string stringToSign = StringToSign(canonicalRequest, region, dt);
            string signature = await DataStore.Instance.SignUpload(stringToSign, DateString(dt));
            string url = Paths.getUploadHostName(bucket) + "/" + key + "/" + Uri.EscapeDataString(filename) + "?uploads";
            using(var client = new HttpClient(new NativeMessageHandler())) {
                // Credential scope and SignedHeaders must match CredentialString and
                // SignedHeaders(), or S3 rejects the signature.
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "AWS4-HMAC-SHA256 Credential=" + awsKey + "/" + dt.ToString("yyyyMMdd") + "/" + region + "/s3/aws4_request, SignedHeaders=host;x-amz-date, Signature=" + signature);
                client.DefaultRequestHeaders.Add("x-amz-content-sha256", encodedPayload);
                client.DefaultRequestHeaders.Add("x-amz-date", DateString(dt));

                using(HttpResponseMessage response = await client.PostAsync(url, new StringContent(""), cancellationTokenSource.Token)) {
                    Encoding encode = System.Text.Encoding.GetEncoding("UTF-8");
                    using(StreamReader stream = new StreamReader(await response.Content.ReadAsStreamAsync(), encode)) {
                        return stream.ReadToEnd();
                    }
                }
            }
        }

        async Task <string> PutPart(string uploadId, int partNumber, byte[] buffer, long uploadedSoFar, long count, long streamLength, string awsKey, string bucket, string key, string region, string filename, DateTime dt, CancellationTokenSource cancellationTokenSource, UploadProgressCallback uploadProgressChangedCallback, int attempt = 0) {
            // Only the final short part is copied down to count, so the MD5 and the body cover
            // just this part's bytes; full parts use the shared buffer directly. Retries receive
            // the trimmed copy.
            if(count < buffer.Length) {
                buffer = buffer.Take((int)count).ToArray();
            }
            byte[] digest = CalculateMD5(buffer);
            // The body is not hashed into the signature; integrity comes from Content-MD5, which
            // is one of the signed headers.
            string encodedPayload = "UNSIGNED-PAYLOAD";
            string canonicalRequestWithDigest = CanonicalRequestWithDigest(encodedPayload, digest, partNumber, uploadId, bucket, key, Uri.EscapeDataString(filename), dt);
            string stringToSign = StringToSign(canonicalRequestWithDigest, region, dt);
            string signature = await DataStore.Instance.SignUpload(stringToSign, DateString(dt));
            string url = Paths.getUploadHostName(bucket) + "/" + key + "/" + Uri.EscapeDataString(filename) + "?partNumber=" + partNumber.ToString() + "&uploadId=" + uploadId;
            NativeMessageHandler messageHandler = new NativeMessageHandler();
            // Progress is reported only when the whole-number percentage rises. Example: 5242880
            // of 12582912 bytes gives 41.66, floored to 41, so the next callback fires at 42.
            double uploadedSoFarPercentage = Math.Floor(100.0 * uploadedSoFar / streamLength);
            try {
                using(var client = new HttpClient(messageHandler)) {
                    if(cancellationTokenSource.IsCancellationRequested) {
                        // This message is matched in the catch below so that a cancellation is not
                        // retried.
                        throw new Exception("Cancelled");
                    }
                    // The body is sent in 4096-byte chunks, and each chunk raises a Progress
                    // event.
                    ProgressStreamContent content = new ProgressStreamContent(new MemoryStream(buffer), progressChunkSize);
                    content.Headers.ContentMD5 = digest;
                    content.Progress += new ProgressDelegate((long bytes, long totalBytes, long totalBytesExpected) => {
                        double newUploadedSoFar = Math.Floor(100.0 * (uploadedSoFar + totalBytes) / streamLength);
                        if(newUploadedSoFar > uploadedSoFarPercentage) {
                            uploadedSoFarPercentage = newUploadedSoFar;
                            uploadProgressChangedCallback(uploadedSoFar + totalBytes, streamLength, newUploadedSoFar);
                        }
                    });
                client.DefaultRequestHeaders.TryAddWithoutValidation(HttpRequestHeader.Authorization.ToString(), "AWS4-HMAC-SHA256 Credential=" + awsKey + "/" + dt.ToString("yyyyMMdd") + "/" + region + "/s3/aws4_request, SignedHeaders=content-md5;host;x-amz-date, Signature=" + signature);
                    client.DefaultRequestHeaders.Add("x-amz-content-sha256", encodedPayload);
                    client.DefaultRequestHeaders.Add("x-amz-date", DateString(dt));

                    using(HttpResponseMessage response = await client.PutAsync(url, content, cancellationTokenSource.Token)) {
                        // Any status other than 200 throws with the response body as its message,
                        // which leads to a retry.
                        if(response.StatusCode != System.Net.HttpStatusCode.OK) {
                            throw new Exception(await response.Content.ReadAsStringAsync());
                        }
                        // A final report for the part, with the percentage left unfloored.
                        uploadProgressChangedCallback(uploadedSoFar + count, streamLength, 100.0 * (uploadedSoFar + count) / streamLength);
                        // GetValues throws when the ETag header is absent, and that also leads to
                        // a retry.
                        string responseEtag = response.Headers.GetValues("ETag").FirstOrDefault();
                        return responseEtag;
                    }
                }
            } catch(Exception ex) {
                if(ex.Message == "Cancelled"){
                    throw;
                }
                // With maxRetries at 10, a part is tried at most 11 times, each retry re-signed
                // with a new timestamp. A cancel during PutAsync throws an exception with another
                // message, so it is retried once; that retry's cancellation check then throws
                // "Cancelled", which is rethrown.
                if(attempt < maxRetries) {
                    // try again
                    return await PutPart(uploadId, partNumber, buffer, uploadedSoFar, count, streamLength, awsKey, bucket, key, region, filename, DateTime.UtcNow, cancellationTokenSource, uploadProgressChangedCallback, attempt + 1);
                } else {
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the CompleteMultipartUpload XML, numbering the parts 1..n in etags order. Unlike
        /// the parts, this body is hashed with SHA-256 into the signature. An error status makes
        /// GetResponseAsync throw a WebException, which the caller's first catch handles. Returns
        /// the number of parts.
        /// </summary>
        async Task <int> CompleteUpload(List <string> etags, string uploadId, string filename, string awsKey, string bucket, string key, string region, DateTime dt, CancellationTokenSource cancellationTokenSource) {
            string payload = "<CompleteMultipartUpload>";

            for(int i = 0; i < etags.Count; i++) {
                payload += "<Part><PartNumber>" + (i + 1).ToString() + "</PartNumber><ETag>" + etags[i] + "</ETag></Part>";
            }

            payload += "</CompleteMultipartUpload>";
            byte[] completePayloadBytes = System.Text.Encoding.UTF8.GetBytes(payload);

            string encodedPayload = SHA256(completePayloadBytes);
            string canonicalRequestForComplete = CanonicalRequestForComplete(encodedPayload, uploadId, bucket, key, Uri.EscapeDataString(filename), dt);
            string stringToSign = StringToSign(canonicalRequestForComplete, region, dt);
            string signature = await DataStore.Instance.SignUpload(stringToSign, DateString(dt));
            string url = Paths.getUploadHostName(bucket) + "/" + key + "/" + Uri.EscapeDataString(filename) + "?uploadId=" + uploadId;
            var req = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
            req.Method = "POST";
            req.Headers["Authorization"] = "AWS4-HMAC-SHA256 Credential=" + awsKey + "/" + dt.ToString("yyyyMMdd") + "/" + region + "/s3/aws4_request, SignedHeaders=content-type;host;x-amz-date, Signature=" + signature;
            req.ContentType = "application/xml; charset=UTF-8";
            req.Headers["x-amz-content-sha256"] = encodedPayload;
            req.Headers["x-amz-date"] = DateString(dt);
            using(var requestStream = req.GetRequestStream()) {
                await requestStream.WriteAsync(completePayloadBytes, 0, completePayloadBytes.Length, cancellationTokenSource.Token);
            }
            await req.GetResponseAsync();

            return etags.Count;
        }

        /// <summary>
        /// SigV4 string to sign: algorithm, timestamp, credential scope and the hex SHA-256 of the
        /// canonical request, separated by newlines.
        /// </summary>
        string StringToSign(string canonicalRequest, string region, DateTime dt) {
            return "AWS4-HMAC-SHA256" + "\n" + DateString(dt) + "\n" + CredentialString(region, dt) + "\n" + SHA256(canonicalRequest);
        }

        string CredentialString(string zone, DateTime dt) {
            return dt.ToString("yyyyMMdd") + "/" + zone + "/s3/aws4_request";
        }

        /// <summary>
        /// The filename arrives already escaped, as in the URL, so the signed path matches the
        /// requested one. The "\n\n" ends the canonical header block and then separates it from the
        /// signed header list.
        /// </summary>
        string CanonicalRequest(string encodedPayload, string bucket, string key, string filename, DateTime dt) {
            return "POST" + "\n" + "/" + key + "/" + filename + "\n" + CanonicalQueryString() + "\n" + CanonicalHeaders(bucket, dt) + "\n\n" + SignedHeaders() + "\n" + encodedPayload;
        }

        string CanonicalRequestWithDigest(string encodedPayload, byte[] digest, int partNumber, string uploadId, string bucket, string key, string filename, DateTime dt) {
            return "PUT" + "\n" +
                "/" + key + "/" + filename + "\n" +
                CanonicalQueryStringWithDigest(partNumber, uploadId) + "\n" +
                CanonicalHeadersWithDigest(bucket, digest, dt) + "\n\n" +
                SignedHeadersWithContent() + "\n" +
                encodedPayload;
        }

        string CanonicalRequestForComplete(string encodedPayload, string uploadId, string bucket, string key, string filename, DateTime dt) {
            return "POST" + "\n" +
                "/" + key + "/" + filename + "\n" +
                CanonicalQueryStringForComplete(uploadId) + "\n" +
                CanonicalHeadersForComplete(bucket, dt) + "\n\n" +
                SignedHeadersForComplete() + "\n" +
                encodedPayload;
        }

        /// <summary>
        /// The bare ?uploads query takes its canonical form, the name with an empty value.
        /// </summary>
        string CanonicalQueryString() {
            return "uploads=";
        }

        /// <summary>
        /// Parameters must be sorted by name, so partNumber comes before uploadId.
        /// </summary>
        string CanonicalQueryStringWithDigest(int partNumber, string uploadId) {
            return "partNumber=" + partNumber.ToString() + "&uploadId=" + uploadId;
        }

        string CanonicalQueryStringForComplete(string uploadId) {
            return "uploadId=" + uploadId;
        }

        /// <summary>
        /// Header names are lowercase and sorted; the content-md5 and content-type variants put
        /// their header in front of host, which keeps the order.
        /// </summary>
        string CanonicalHeaders(string bucket, DateTime dt) {
            return "host:" + bucket + ".s3.amazonaws.com" + "\n" +
                "x-amz-date:" + DateString(dt);
        }

        string CanonicalHeadersWithDigest(string bucket, byte[] md5Digest, DateTime dt) {
            return "content-md5:" + Convert.ToBase64String(md5Digest) + "\n" +
                CanonicalHeaders(bucket, dt);
        }

        string CanonicalHeadersForComplete(string bucket, DateTime dt) {
            return "content-type:application/xml; charset=UTF-8" + "\n" +
                CanonicalHeaders(bucket, dt);
        }

        string SignedHeaders() {
            return "host;x-amz-date";
        }

        string SignedHeadersWithContent() {
            return "content-md5;" + SignedHeaders();
        }

        string SignedHeadersForComplete() {
            return "content-type;" + SignedHeaders();
        }

        /// <summary>
        /// The "u" format gives yyyy-MM-dd HH:mm:ssZ, and the replacements turn it into the SigV4
        /// form yyyyMMddTHHmmssZ.
        /// </summary>
        string DateString(DateTime dt) {
            return String.Format("{0:u}", dt).Replace(' ', 'T').Replace("-", "").Replace(":", "");
        }

        byte[] CalculateMD5(byte[] buffer) {
            using(MD5 md5 = MD5.Create()) {
                return md5.ComputeHash(buffer);
            }
        }

        string SHA256(string data) {
            return SHA256(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Returns lowercase hex, the form SigV4 uses for payload and request hashes.
        /// </summary>
        string SHA256(byte[] data) {
            SHA256Managed crypt = new SHA256Managed();
            StringBuilder hash = new StringBuilder();
            byte[] crypto = crypt.ComputeHash(data);
            foreach(byte theByte in crypto) {
                hash.Append(theByte.ToString("x2"));
            }
            return hash.ToString();
        }

        /// <summary>
        /// For a non-seekable stream this reads the whole stream and leaves it at its end, which is
        /// why the caller can switch to fallbackStream.
        /// </summary>
        async Task <long> StreamLength(Stream stream, long maxPayloadSize) {
            if(stream.CanSeek) {
                return stream.Length;
            } else {
                long size = 0;
                byte[] buffer = new byte[maxPayloadSize];
                int bytesRead;
                while((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                    size += bytesRead;
                }
                return size;
            }
        }

        /// <summary>
        /// Captures the text between UploadId tags in the initiate response, matching the tag
        /// case-insensitively.
        /// </summary>
        static Regex uploadIdRegex = new Regex("<UploadId>(.*)</UploadId>", RegexOptions.IgnoreCase);
        static int progressChunkSize = 4096;
        static int maxRetries = 10;
        /// <summary>
        /// progressPercent runs from 0 to 100, measured over the whole stream rather than the
        /// current part.
        /// </summary>
        public delegate void UploadProgressCallback(long bytesSent, long totalBytesToSend, double progressPercent);
    }
}
