/*
 * Stores and reads named parts in an Open Packaging Conventions package over a caller-supplied
 * stream, with content passed through unchanged. Create and CreateAndIncrement add parts at Normal
 * compression. Get looks a part up and returns null when it cannot, and enumeration wraps every
 * part. All of them refuse work once IsClosed is set. Close and Dispose close the package once,
 * while the finalizer only marks the service disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;

namespace BlackBox.Core.Services
{
    public class PackageService : 
        IPackageService,
        IEnumerable<IPackagePart>,
        IDisposable
    {
        readonly Package package;
        readonly CompressionOption compressionOption;

        bool isDisposed;

        public PackageService(Stream stream)
        {
            if(stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            // OpenOrCreate with ReadWrite reads a package already in the stream or starts an empty
            // one, so the stream must be both readable and writable.
            this.package = Package.Open(stream, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            this.compressionOption = CompressionOption.Normal;
        }
        public IPackagePart Create(string name, string type)
        {
            return this.Create(name, type, false);
        }
        public IPackagePart Create(string name, string type, bool replace)
        {
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            // A non-null result from Get is the existence test. With replace false, an existing
            // name is passed on to CreatePart, which rejects a duplicate part URI.
            if(this.Get(name) != null && replace == true)
            {
                this.Delete(name);
            }            
            // CreatePartUri roots the relative name, turning "run.xml" into "/run.xml".
            Uri uri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
            PackagePart part = this.package.CreatePart(uri, type, this.compressionOption);
            return new PackageServicePart(part);
        }
        public IPackagePart CreateAndIncrement(string name, string extension, string type)
        {
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            bool unique = false;
            int i = 0;
            // The loop below overwrites this first value, so the bare name is still the first
            // candidate.
            string final = String.Format("{0}.{1}", name, extension);
            while(unique == false)
            {
                // For name "run" and extension "xml" this yields "run.xml", then "run_01.xml",
                // "run_02.xml" and so on until Get finds no part. "d2" only sets a minimum of two
                // digits.
                final =  i > 0 ? String.Format("{0}_{2:d2}.{1}", name, extension, i) : String.Format("{0}.{1}", name, extension);
                if(this.Get(final) == null)
                {
                    unique = true;
                }
                i++;            
            }
            Uri uri = PackUriHelper.CreatePartUri(new Uri(final, UriKind.Relative));
            PackagePart part = this.package.CreatePart(uri, type, this.compressionOption);
            return new PackageServicePart(part);
        }
        public IPackagePart Get(string name)
        {
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            Uri uri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
            // Any exception from GetPart, including the one for a missing part, becomes a null
            // result, and so does a null part (Mono returns null for a missing part).
            try
            {
                PackagePart part = this.package.GetPart(uri);
                return part == null ? null : new PackageServicePart(part);
            }
            catch
            {
                return null;
            }
        }
        public void Delete(string name)
        {
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            Uri uri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
            // Deleting a name that has no part does nothing.
            if(this.package.PartExists(uri) == true)
            {
                this.package.DeletePart(uri);
            }
        }
        public IEnumerator<IPackagePart> GetEnumerator()
        {
            // Because this is an iterator, the closed check runs on the first MoveNext, not at the
            // GetEnumerator call.
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            foreach(PackagePart part in this.package.GetParts())
            {
                yield return new PackageServicePart(part);
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Close()
        {
            // Close and Dispose share one path, and isDisposed makes every call after the first do
            // nothing.
            this.Dispose();
        }
        public bool IsClosed
        {
            get
            {
                return this.isDisposed;
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool dispose)
        {
            if(this.isDisposed == false)
            {
                if(dispose == true)
                {
                    // The package is closed only on the explicit path, since during finalization
                    // it may already have been finalized.
                    this.package.Close();
                }
                this.isDisposed = true;
            }
        }
        ~PackageService()
        {
            this.Dispose(false);
        }
        /// <summary>
        /// Thin wrapper that reports the part's URI path and content type and returns the part's
        /// own stream from GetStream, with no transform.
        /// </summary>
        class PackageServicePart : IPackagePart
        {
            readonly PackagePart part;

            public PackageServicePart(PackagePart part)
            {
                this.part = part;
            }
            public string Name
            {
                get
                {
                    return this.part.Uri.OriginalString;
                }
            }
            public string Type
            {
                get
                {
                    return this.part.ContentType;
                }
            }
            public Stream GetStream()
            {
                return(this.part.GetStream());
            }
        }
    }    
}
