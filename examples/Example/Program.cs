// Plays the caller's part: runs the library's jobs and prints what came back.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.CompoundFile;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Example
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("CoreBase example");
            RunContext();
            RunProperties();
            RunConverters();
            RunCompoundFile();
            RunNamesTypesAndMetadata();
            RunCompression();
            RunReferences();
            RunRenditions();
            RunSignatures();
        }

        // A context, drained by the host's own dispatcher.
        static void RunContext()
        {
            UIContext context = new UIContext();
            LoopDispatcher dispatcher = new LoopDispatcher();
            dispatcher.RegisterContext(context);

            List<string> ran = new List<string>();
            UIContextOperationDelegate record = delegate(object arg) { ran.Add((string)arg); return null; };
            context.BeginInvoke(record, "background", UIContextPriority.Background);
            UIContextOperation aborted = context.BeginInvoke(record, "normal", UIContextPriority.Normal);
            context.BeginInvoke(record, "send", UIContextPriority.Send);
            Console.WriteLine("abort: " + aborted.Abort());

            dispatcher.PushFrame(new UIDispatcherFrame());
            Console.WriteLine("ran in order: " + string.Join(", ", ran));
            Console.WriteLine("aborted operation: completed=" + aborted.IsCompleted + ", priority=" + aborted.Priority);

            context.Enter();
            Thread other = new Thread(delegate()
            {
                try { context.VerifyAccess(); }
                catch (UIContextAccessException e) { Console.WriteLine("other thread: " + e.GetType().Name + ": " + e.Message); }
            });
            other.Start();
            other.Join();
            context.Exit();
            context.Dispose();
        }

        // Registered properties set, read, listed and cleared on the caller's own object.
        static void RunProperties()
        {
            Shape shape = new Shape();
            Console.WriteLine("Width default: " + shape.GetValue(Shape.WidthProperty));
            shape.SetValue(Shape.WidthProperty, 25.0);
            shape.SetValue(Shape.TitleProperty, "box");
            Console.WriteLine("Width: " + shape.GetValue(Shape.WidthProperty) + ", Title: " + shape.GetValue(Shape.TitleProperty));
            LocalValueEnumerator locals = shape.GetLocalValueEnumerator();
            while (locals.MoveNext())
            {
                Console.WriteLine("local " + locals.Current.Property.Name + " = " + locals.Current.Value);
            }
            shape.ClearValue(Shape.WidthProperty);
            Console.WriteLine("Width after clear: " + shape.GetValue(Shape.WidthProperty));
            try { shape.SetValue(Shape.WidthProperty, -1.0); }
            catch (ArgumentException e) { Console.WriteLine("refused: " + e.Message); }
        }

        // Text to Point, Size, Rect and Vector and back, and a virtual key to a Key and back.
        static void RunConverters()
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            TypeConverter[] converters = { new PointConverter(), new SizeConverter(), new RectConverter(), new VectorConverter() };
            string[] texts = { "1,2", "3,4", "0,0,5,6", "7,8" };
            for (int i = 0; i < texts.Length; i++)
            {
                object value = converters[i].ConvertFrom(null, culture, texts[i]);
                Console.WriteLine(value.GetType().Name + ": " + converters[i].ConvertTo(null, culture, value, typeof(string)));
            }
            try { new PointConverter().ConvertFrom(null, culture, "1,x"); }
            catch (FormatException e) { Console.WriteLine("\"1,x\" as a Point: " + e.GetType().Name + ": " + e.Message); }
            Key key = KeyInterop.KeyFromVirtualKey(0x41);
            Console.WriteLine("virtual key 0x41: " + key + ", back: 0x" + KeyInterop.VirtualKeyFromKey(key).ToString("X2"));
        }

        // A compound file: a storage with two streams, one deleted, reopened read-only.
        static void RunCompoundFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "corebase-example.cfb");
            StorageRoot root = StorageRoot.Open(path, FileMode.Create, FileAccess.ReadWrite);
            StorageInfo docs = new StorageInfo(root, "Docs");
            docs.Create();
            foreach (string name in new string[] { "First", "Second" })
            {
                using (StreamWriter writer = new StreamWriter(new StreamInfo(docs, name).Create()))
                {
                    writer.Write("text of " + name);
                }
            }
            foreach (StreamInfo stream in docs)
            {
                Console.WriteLine("stream: " + stream.FullName);
            }
            new StreamInfo(docs, "First").Delete();
            root.Close();

            root = StorageRoot.Open(path, FileMode.Open, FileAccess.Read);
            StreamInfo second = new StreamInfo(root, "Docs\\Second");
            using (StreamReader reader = new StreamReader(second.Open(FileMode.Open)))
            {
                Console.WriteLine("read back: " + reader.ReadToEnd());
            }
            try { second.Open(FileMode.Open, FileAccess.Write); }
            catch (UnauthorizedAccessException e) { Console.WriteLine("write on read-only: " + e.GetType().Name + ": " + e.Message); }
            root.Close();
        }

        static void RunNamesTypesAndMetadata()
        {
            string path = Path.Combine(Path.GetTempPath(), "corebase-example-metadata.cfb");
            string longName = "A stream name longer than the engine's 31";
            CompoundFileMetadataKey key = new CompoundFileMetadataKey("Author", "Example");
            StorageRoot root = StorageRoot.Open(path, FileMode.Create, FileAccess.ReadWrite);
            StreamInfo stream = new StreamInfo(root, longName);
            stream.Create().Close();
            new StreamInfo(root, "Other").Create().Close();
            stream.MimeType = "text/plain";
            CompoundFileMetadataDictionary metadata = stream.Metadata();
            metadata[key] = "Ann";
            metadata.Flush();
            StreamInfoCollection parts = new StreamInfoCollection("Parts", stream);
            parts.Add(stream);
            parts.Add(new StreamInfo(root, "Other"));
            parts.Flush();
            root.Close();

            root = StorageRoot.Open(path, FileMode.Open, FileAccess.Read);
            foreach (StreamInfo child in root)
            {
                Console.WriteLine("stream: " + child.Name + " (" + child.Name.Length + " characters)");
            }
            stream = new StreamInfo(root, longName);
            Console.WriteLine("type: " + stream.MimeType + ", author: " + stream.Metadata()[key]);
            foreach (StreamInfo part in new StreamInfoCollection("Parts", stream))
            {
                Console.WriteLine("collection: " + part.Name);
            }
            root.Close();
        }

        static void RunCompression()
        {
            string path = Path.Combine(Path.GetTempPath(), "corebase-example-compressed.cfb");
            byte[] data = new byte[100000];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)"repeating text "[i % 15];
            }
            StorageRoot root = StorageRoot.Open(path, FileMode.Create, FileAccess.ReadWrite);
            DataSpaceManager dataSpaces = root.GetDataSpaceManager();
            dataSpaces.DefineTransform(DataSpaceManager.CompressionTransformIdentifier, "zip");
            dataSpaces.DefineDataSpace(new string[] { "zip" }, "compressed");
            ((CompressionTransform)dataSpaces.GetTransformFromName("zip")).MakeReady();
            using (Stream stream = new StreamInfo(root, "Text").Create("compressed"))
            {
                stream.Write(data, 0, data.Length);
                Console.WriteLine("compressed stream length: " + stream.Length);
            }
            Console.WriteLine("stored size: " + new StreamInfo(root, "Text").Length);
            root.Close();

            root = StorageRoot.Open(path, FileMode.Open, FileAccess.Read);
            byte[] back = new byte[data.Length];
            using (Stream stream = new StreamInfo(root, "Text").Open(FileMode.Open))
            {
                stream.Read(back, 0, back.Length);
            }
            Console.WriteLine("read back equal: " + data.AsSpan().SequenceEqual(back));
            root.Close();

            // Rights management: the client grants nothing here, so protected content is refused.
            root = StorageRoot.Open(path, FileMode.Open, FileAccess.ReadWrite);
            dataSpaces = root.GetDataSpaceManager();
            dataSpaces.DefineTransform(DataSpaceManager.RightsManagementEncryptionTransformIdentifier, "rm");
            dataSpaces.DefineDataSpace(new string[] { "rm" }, "protected");
            try { new StreamInfo(root, "Secret").Create("protected"); }
            catch (InvalidOperationException e) { Console.WriteLine("protected stream: " + e.GetType().Name + ": " + e.Message); }
            root.Close();
        }

        static void RunReferences()
        {
            string path = Path.Combine(Path.GetTempPath(), "corebase-example-references.cfb");
            StorageRoot root = StorageRoot.Open(path, FileMode.Create, FileAccess.ReadWrite);
            using (StreamWriter writer = new StreamWriter(new StreamInfo(root, "Docs\\Text").Create()))
            {
                writer.Write("0123456789ABCDEF");
            }
            MemoryStream saved = new MemoryStream();
            CompoundFileReference.Save(new CompoundFileByteRangeReference("Docs\\Text", 5, 5), saved);
            saved.Position = 0;
            int bytesRead;
            CompoundFileReference range = CompoundFileReference.LoadSingleReference(saved, out bytesRead);
            using (StreamReader reader = new StreamReader(range.ResolveReference(root)))
            {
                Console.WriteLine("bytes 5 to 9 of " + range.FullName + ": " + reader.ReadToEnd());
            }
            Console.WriteLine("exists: " + new CompoundFileStreamReference("Docs", "Text").Exists(root)
                + ", missing exists: " + new CompoundFileStreamReference("Docs", "Missing").Exists(root));
            root.Close();

            CompoundFileUri uri = CompoundFileUri.CreateFromStreamPath(new Uri("http://example.org/files/a.cfb"), "Docs\\Text");
            CompoundFileUri parsed = CompoundFileUri.CreateFromAbsoluteUri(new Uri(uri.ToString()));
            Console.WriteLine("uri: " + uri + " -> container " + parsed.ContainerReference + ", stream " + parsed.StreamPath);
        }

        static void RunRenditions()
        {
            string path = Path.Combine(Path.GetTempPath(), "corebase-example-renditions.cfb");
            StorageRoot root = StorageRoot.Open(path, FileMode.Create, FileAccess.ReadWrite);
            RenditionManager manager = new RenditionManager(root);
            foreach (string id in new string[] { "Print", "Screen" })
            {
                RenditionInfo rendition = manager.CreateRendition(id);
                rendition.MimeType = "application/x-" + id.ToLowerInvariant();
                rendition.AddStartStream(new StreamInfo(root, id + "\\Start"));
                rendition.AddReference(new StreamInfo(root, id + "\\Pages"));
            }
            try { manager.Renditions[0].AddStartStream(new StreamInfo(root, "Other")); }
            catch (InvalidOperationException e) { Console.WriteLine("second start stream: " + e.GetType().Name + ": " + e.Message); }
            manager.Write(root);
            root.Close();

            root = StorageRoot.Open(path, FileMode.Open, FileAccess.ReadWrite);
            manager = new RenditionManager(root);
            foreach (RenditionInfo rendition in manager.Renditions)
            {
                List<string> streams = new List<string>();
                foreach (CompoundFileReference reference in rendition.RenditionCompoundFileReferences)
                {
                    streams.Add(reference.FullName);
                }
                Console.WriteLine("rendition " + rendition.ID + " (" + rendition.MimeType + "), start " + rendition.GetStartStreamPath() + ", streams " + string.Join(", ", streams));
            }
            manager.RemoveRendition("Print", false);
            manager.Write(root);
            Console.WriteLine("renditions left: " + manager.Renditions.Count);
            root.Close();
        }

        static void RunSignatures()
        {
            string path = Path.Combine(Path.GetTempPath(), "corebase-example-signed.cfb");
            CertificateRequest request = new CertificateRequest("CN=Example Signer " + Guid.NewGuid(), RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // The signer's key is looked up in the user's personal store among certificates that
            // validate, so the self-signed certificate is also trusted as a root while signing.
            foreach (string storeName in new string[] { "My", "Root" })
            {
                using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                }
            }

            StorageRoot root = StorageRoot.Open(path, FileMode.Create, FileAccess.ReadWrite);
            foreach (string name in new string[] { "First", "Second" })
            {
                using (StreamWriter writer = new StreamWriter(new StreamInfo(root, name).Create()))
                {
                    writer.Write("text of " + name);
                }
            }
            DigitalSignatureManager signatures = new DigitalSignatureManager(root);
            signatures.Sign(DigitalSignatureManager.DigitalSignatureProcessor.Xml,
                new CompoundFileReference[] { new CompoundFileStreamReference("First"), new CompoundFileStreamReference("Second") },
                certificate, null, false, IntPtr.Zero);
            root.Close();

            root = StorageRoot.Open(path, FileMode.Open, FileAccess.ReadWrite);
            signatures = new DigitalSignatureManager(root);
            Console.WriteLine("signed: " + signatures.IsSigned() + ", verify: " + signatures.VerifySignatures(null, true));
            using (StreamWriter writer = new StreamWriter(new StreamInfo(root, "Second").Create()))
            {
                writer.Write("changed text");
            }
            new DigitalSignatureManager(root).VerifySignatures(delegate(DigitalSignature invalid, DigitalSignature.VerifyResult result)
            {
                Console.WriteLine("invalid signature " + invalid.Identifier + ": " + result);
                return true;
            }, true);
            signatures.RemoveAllSignatures();
            Console.WriteLine("signed after removing all: " + new DigitalSignatureManager(root).IsSigned());
            root.Close();

            foreach (string storeName in new string[] { "My", "Root" })
            {
                using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(certificate);
                }
            }
        }
    }

    // A caller's own object with two properties, one of them watched.
    class Shape : DependencyObject
    {
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(Shape),
            new PropertyMetadata(10.0, delegate(DependencyObject d) { Console.WriteLine("Width invalidated"); }),
            delegate(object value) { return (double)value >= 0; });
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(Shape));
    }

    // The host's message loop: runs the context's queued work until none is left to run.
    class LoopDispatcher : UIDispatcher
    {
        UIContextDispatch _dispatch;
        UIDispatcherFrame _frame;
        Thread _thread = Thread.CurrentThread;

        public override void RegisterContext(UIContext context) { _dispatch = new UIContextDispatch(context, this); }

        public override void UnregisterContext(UIContext context) { _dispatch.Dispose(); }

        public override void PushFrame(UIDispatcherFrame frame)
        {
            _frame = frame;
            while (!frame.ExitRequested && _dispatch.PendingPriority > UIContextPriority.Inactive)
            {
                _dispatch.DoPendingWork(UIContextPriority.Background);
            }
        }

        public override void Quit() { _frame.ExitRequested = true; }

        public override bool IsDispatcherThread(Thread thread, UIContext context) { return thread == _thread && context == _dispatch.Context; }
    }
}
