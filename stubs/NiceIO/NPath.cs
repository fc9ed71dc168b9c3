// Stand-in for Unity's NiceIO library: written from its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public class NPath : IEquatable<NPath>
    {
        static readonly bool WindowsPaths = Path.DirectorySeparatorChar == '\\';

        readonly string[] _elements;
        readonly bool _isRelative;
        readonly string _drive;

        public NPath(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (WindowsPaths && path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                _drive = path.Substring(0, 2);
                path = path.Substring(2);
            }

            _isRelative = _drive == null && !(path.StartsWith("/") || path.StartsWith("\\"));
            _elements = Normalize(path.Split('/', '\\'), _isRelative);
        }

        NPath(string[] elements, bool isRelative, string drive)
        {
            _elements = Normalize(elements, isRelative);
            _isRelative = isRelative;
            _drive = drive;
        }

        static string[] Normalize(IEnumerable<string> elements, bool isRelative)
        {
            var result = new List<string>();
            foreach (var element in elements)
            {
                if (element.Length == 0 || element == ".")
                    continue;
                if (element == "..")
                {
                    if (result.Count > 0 && result[result.Count - 1] != "..")
                        result.RemoveAt(result.Count - 1);
                    else if (isRelative)
                        result.Add("..");
                    continue;
                }
                result.Add(element);
            }
            return result.ToArray();
        }

        public static NPath SystemTemp => new NPath(Path.GetTempPath());

        public static implicit operator string(NPath path) => path?.ToString();

        public bool IsRelative => _isRelative;

        public int Depth => _elements.Length;

        public string FileName => _elements.Length == 0 ? "" : _elements[_elements.Length - 1];

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);

        public string ExtensionWithDot => Path.GetExtension(FileName);

        public NPath Parent
        {
            get
            {
                if (_elements.Length == 0 || FileName == "..")
                {
                    if (!_isRelative)
                        throw new InvalidOperationException($"The root path {this} has no parent");
                    return new NPath(_elements.Concat(new[] { ".." }).ToArray(), true, null);
                }
                return new NPath(_elements.Take(_elements.Length - 1).ToArray(), _isRelative, _drive);
            }
        }

        public NPath Combine(params string[] append)
        {
            var elements = new List<string>(_elements);
            foreach (var part in append)
            {
                var partPath = new NPath(part);
                if (!partPath.IsRelative)
                    throw new ArgumentException($"Cannot combine {this} with the absolute path {part}");
                elements.AddRange(partPath._elements);
            }
            return new NPath(elements.ToArray(), _isRelative, _drive);
        }

        public NPath Combine(params NPath[] append)
        {
            return Combine(append.Select(p => p.ToString()).ToArray());
        }

        public NPath RelativeTo(NPath path)
        {
            var self = this;
            if (self.IsRelative != path.IsRelative)
            {
                self = self.MakeAbsolute();
                path = path.MakeAbsolute();
            }
            if (!string.Equals(self._drive, path._drive, StringComparison.OrdinalIgnoreCase))
                return self;

            var common = 0;
            while (common < self._elements.Length && common < path._elements.Length && self._elements[common] == path._elements[common])
                common++;

            var elements = Enumerable.Repeat("..", path._elements.Length - common).Concat(self._elements.Skip(common));
            return new NPath(elements.ToArray(), true, null);
        }

        NPath MakeAbsolute() => _isRelative ? new NPath(Environment.CurrentDirectory).Combine(this) : this;

        public bool Exists(string append = "")
        {
            var path = Combine(append);
            return File.Exists(path) || Directory.Exists(path);
        }

        public bool FileExists(string append = "") => File.Exists(Combine(append));

        public bool DirectoryExists(string append = "") => Directory.Exists(Combine(append));

        public NPath FileMustExist()
        {
            if (!FileExists())
                throw new FileNotFoundException($"File not found: {this}", ToString());
            return this;
        }

        public NPath EnsureDirectoryExists(string append = "")
        {
            var path = Combine(append);
            Directory.CreateDirectory(path);
            return path;
        }

        public NPath DeleteContents()
        {
            if (!DirectoryExists())
            {
                Directory.CreateDirectory(this);
                return this;
            }
            foreach (var file in Directory.GetFiles(this))
                File.Delete(file);
            foreach (var directory in Directory.GetDirectories(this))
                Directory.Delete(directory, true);
            return this;
        }

        public void DeleteIfExists()
        {
            if (FileExists())
                File.Delete(this);
            else if (DirectoryExists())
                Directory.Delete(this, true);
        }

        public NPath Copy(NPath dest)
        {
            if (FileExists())
            {
                if (dest.Depth > 0)
                    dest.Parent.EnsureDirectoryExists();
                File.Copy(this, dest, true);
                return dest;
            }
            if (!DirectoryExists())
                throw new FileNotFoundException($"Cannot copy {this}: it does not exist", ToString());

            dest.EnsureDirectoryExists();
            foreach (var file in Files())
                file.Copy(dest.Combine(file.FileName));
            foreach (var directory in Directories())
                directory.Copy(dest.Combine(directory.FileName));
            return dest;
        }

        public NPath WriteAllText(string contents)
        {
            EnsureParentExists();
            File.WriteAllText(this, contents);
            return this;
        }

        public NPath WriteAllLines(string[] contents)
        {
            EnsureParentExists();
            File.WriteAllLines(this, contents);
            return this;
        }

        void EnsureParentExists()
        {
            if (Depth > 0)
                Parent.EnsureDirectoryExists();
        }

        public IEnumerable<NPath> Files(string filter, bool recurse = false)
        {
            return Directory.GetFiles(this, filter, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => new NPath(f)).ToArray();
        }

        public IEnumerable<NPath> Files(bool recurse = false) => Files("*", recurse);

        public IEnumerable<NPath> Directories(bool recurse = false)
        {
            return Directory.GetDirectories(this, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(d => new NPath(d)).ToArray();
        }

        public override string ToString()
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            var body = string.Join(separator, _elements);
            if (_isRelative)
                return body.Length == 0 ? "." : body;
            return _drive + separator + body;
        }

        public bool Equals(NPath other) => !ReferenceEquals(other, null) && ToString() == other.ToString();

        public override bool Equals(object obj) => Equals(obj as NPath);

        public override int GetHashCode() => ToString().GetHashCode();
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path == null ? null : new NPath(path);

        public static IEnumerable<NPath> Copy(this IEnumerable<NPath> self, NPath dest)
        {
            return self.Select(p => p.Copy(dest.Combine(p.FileName))).ToList();
        }
    }
}
