/*
 * Stores named parts in an Open Packaging Conventions package over a caller-supplied stream, and
 * passes the content of every part through a symmetric cipher. Create and CreateAndIncrement wrap
 * each new part in an encrypting CryptoStream for writing. Get and enumeration wrap existing parts
 * in a decrypting CryptoStream for reading. Every transform comes from the one SymmetricAlgorithm
 * given to the constructor. Every public member first checks IsClosed, which Close, Dispose and
 * the finalizer set, but only the explicit paths close the underlying package.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;

namespace BlackBox.Core.Services
{
    public class EncryptedPackageService :
        IPackageService,
        IEnumerable<IPackagePart>,
        IDisposable
    {
        readonly Package package;
        readonly CompressionOption compressionOption;
        /// <summary>
        /// Each part wrapper gets its own encryptor or decryptor from this algorithm, built from
        /// the key and IV the algorithm holds when that wrapper is made.
        /// </summary>
        readonly SymmetricAlgorithm cryptoAlgorithm;

        bool isDisposed;

        public EncryptedPackageService(Stream stream, SymmetricAlgorithm cryptoAlgorithm)
        {
            if(stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            // OpenOrCreate with ReadWrite opens a package already in the stream or starts an empty
            // one, so the stream must allow both reading and writing.
            this.package = Package.Open(stream, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            if(cryptoAlgorithm == null)
            {
                throw new ArgumentNullException("cryptoAlgorithm");
            }   
            this.cryptoAlgorithm = cryptoAlgorithm;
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
            // Delete tests for the part itself and ignores a missing one. With replace false, an
            // existing name goes on to CreatePart,
            // which rejects a duplicate part URI.
            if(replace == true)
            {
                this.Delete(name);
            }            
            // CreatePartUri roots the relative name, so "log.txt" becomes the part URI "/log.txt".
            Uri uri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
            PackagePart part = this.package.CreatePart(uri, type, this.compressionOption);
            // Writes pass through an encryptor in Write mode. The ciphertext is complete only once
            // the final block is flushed, for example when the caller disposes the returned
            // stream.
            return new EncryptedPackagePart(part, this.cryptoAlgorithm.CreateEncryptor(), CryptoStreamMode.Write);
        }
        public IPackagePart CreateAndIncrement(string name, string extension, string type)
        {
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            bool unique = false;
            int i = 0;
            string final = "";
            // Tries the bare name first, then numbered names with at least two digits. For name
            // "log" and extension "txt" the candidates are "log.txt", "log_01.txt", "log_02.txt"
            // and so on. Past 99 the number simply grows to three digits.
            while(unique == false)
            {
                final =  i > 0 ? String.Format("{0}_{2:D2}.{1}", name, extension, i) : String.Format("{0}.{1}", name, extension);
                if(this.package.PartExists(PackUriHelper.CreatePartUri(new Uri(final, UriKind.Relative))) == false)
                {
                    unique = true;
                }
                i++;            
            }
            Uri uri = PackUriHelper.CreatePartUri(new Uri(final, UriKind.Relative));
            PackagePart part = this.package.CreatePart(uri, type, this.compressionOption);
            return new EncryptedPackagePart(part, this.cryptoAlgorithm.CreateEncryptor(), CryptoStreamMode.Write);
        }
        public IPackagePart Get(string name)
        {
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            Uri uri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
            try
            {
                PackagePart part = this.package.GetPart(uri);
                // The part's stream is opened here, so a failure while reading the part or
                // building the decryptor also ends in the null return below.
                return new EncryptedPackagePart(part, this.cryptoAlgorithm.CreateDecryptor(), CryptoStreamMode.Read);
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
            if(this.package.PartExists(uri) == true)
            {
                // A name with no matching part is ignored rather than reported.
                this.package.DeletePart(uri);
            }
        }
        public IEnumerator<IPackagePart> GetEnumerator()
        {
            // Because this is an iterator, the closed check runs on the first MoveNext, not when
            // GetEnumerator is called.
            if(this.IsClosed == true)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            foreach(PackagePart part in this.package.GetParts())
            {
                yield return new EncryptedPackagePart(part, this.cryptoAlgorithm.CreateDecryptor(), CryptoStreamMode.Read);
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Close()
        {
            this.Dispose(true);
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
                    // Only an explicit Close or Dispose closes the package. The finalizer path
                    // just marks the object disposed, since the package may already have been
                    // finalized.
                    this.package.Close();
                }
                this.isDisposed = true;
            }
        }
        ~EncryptedPackageService()
        {
            this.Dispose(false);
        }
        class EncryptedPackagePart : IPackagePart
        {
            readonly PackagePart part;
            readonly Stream stream;

            public EncryptedPackagePart(PackagePart part, ICryptoTransform transform, CryptoStreamMode mode)
            {
                this.part = part;
                // One CryptoStream is built per wrapper and GetStream returns that same instance
                // every time, so all users of one part object share its position and cipher state.
                this.stream = new CryptoStream(part.GetStream(), transform, mode);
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
                return (this.stream);
            }
        }
    }
}
