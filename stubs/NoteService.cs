// Stand-in for the note service's client library and its server: it serves the folder that the
// environment variable NOTE_SERVICE_FOLDER names, never the network. Notebooks are its folders,
// notes are folders in them (title = folder name, content = note.enml, MIME types of stored
// attachments = note.mime), attachments are the other files; a file whose name starts with '_' is
// an attachment without a file name. Sign-in is a
// plain stand-in that accepts any key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Evernote.EDAM.NoteStore;
using Evernote.EDAM.Type;

namespace Evernote.EDAM.Type
{
    internal class Notebook { internal string Guid, Name; }
    internal class Data { internal byte[] Body, BodyHash; }
    internal class ResourceAttributes { internal string FileName; }
    internal class Resource { internal string Guid, Mime; internal Data Data = new Data(); internal ResourceAttributes Attributes = new ResourceAttributes(); }
    internal class Note { internal string Guid, Title, Content, NotebookGuid; internal List<Resource> Resources = new List<Resource>(); }
}

namespace Evernote.EDAM.NoteStore
{
    internal class NoteFilter { internal string NotebookGuid; internal bool Ascending; }
    internal class NoteList { internal int TotalNotes; internal List<Note> Notes; }
}

namespace EvernoteSharp
{
    internal class StoreFactory
    {
        private readonly Uri service;
        internal StoreFactory(Uri service, string consumerKey, string consumerSecret) => this.service = service;
        internal NoteStoreWrapper SignIn() => new NoteStoreWrapper(Environment.GetEnvironmentVariable("NOTE_SERVICE_FOLDER") ?? throw new InvalidOperationException("NOTE_SERVICE_FOLDER names no folder for " + service));
    }

    internal class NoteStoreWrapper
    {
        /// <summary>The most notes the service returns for one request.</summary>
        internal const int MaxNotesPerRequest = 50;
        private readonly string root;
        internal IntPtr MsgBoxOwner;
        internal NoteStoreWrapper(string root) => this.root = root;

        internal List<Notebook> ListNotebooks() =>
            Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal).Select(d => new Notebook { Guid = Path.GetFileName(d), Name = Path.GetFileName(d) }).ToList();

        internal NoteList FindNotes(NoteFilter filter, int offset, int maxNotes) {
            List<string> notes = Directory.GetDirectories(Path.Combine(root, filter.NotebookGuid)).OrderBy(d => d, StringComparer.Ordinal).ToList();
            if (!filter.Ascending) {
                notes.Reverse();
            }
            return new NoteList {
                TotalNotes = notes.Count,
                Notes = notes.Skip(offset).Take(Math.Min(maxNotes, MaxNotesPerRequest)).Select(d => ReadNote(d, false)).ToList()
            };
        }

        internal Note GetNote(string guid, bool withContent) => ReadNote(Path.Combine(root, guid), withContent);

        private Note ReadNote(string folder, bool withContent) {
            string notebook = Path.GetFileName(Path.GetDirectoryName(folder)), guid = notebook + "/" + Path.GetFileName(folder);
            Note note = new Note { Guid = guid, Title = Path.GetFileName(folder), NotebookGuid = notebook };
            if (withContent && File.Exists(Path.Combine(folder, "note.enml"))) {
                note.Content = File.ReadAllText(Path.Combine(folder, "note.enml"));
            }
            string[] mimeTypes = File.Exists(Path.Combine(folder, "note.mime")) ? File.ReadAllLines(Path.Combine(folder, "note.mime")) : new string[0];
            foreach (string file in Directory.GetFiles(folder).Where(f => !Path.GetFileName(f).StartsWith("note.")).OrderBy(f => f, StringComparer.Ordinal)) {
                string name = Path.GetFileName(file);
                byte[] body = File.ReadAllBytes(file);
                note.Resources.Add(new Resource {
                    Guid = guid + "/" + name,
                    Mime = mimeTypes.Where(line => line.StartsWith(name + "\t")).Select(line => line.Substring(name.Length + 1)).FirstOrDefault(),
                    Data = new Data { Body = withContent ? body : null, BodyHash = MD5.Create().ComputeHash(body) },
                    Attributes = new ResourceAttributes { FileName = name.StartsWith("_") ? null : name }
                });
            }
            return note;
        }

        /// <summary>Stores a new note in its notebook (the first when none is named); each attachment's hash must match its data.</summary>
        internal Note CreateNote(Note note) {
            // A note whose title already exists in the notebook reuses that folder, overwriting
            // its content and adding to its attachments, whereas the service stores every created
            // note as a separate note with its own GUID.
            string folder = Path.Combine(root, note.NotebookGuid ?? ListNotebooks()[0].Guid, note.Title);
            foreach (Resource resource in note.Resources) {
                if (!MD5.Create().ComputeHash(resource.Data.Body).SequenceEqual(resource.Data.BodyHash)) {
                    throw new InvalidDataException("the hash of attachment " + resource.Attributes.FileName + " does not match its data");
                }
            }
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "note.enml"), note.Content ?? "");
            foreach (Resource resource in note.Resources) {
                string name = resource.Attributes.FileName ?? "_" + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(Path.Combine(folder, name), resource.Data.Body);
                File.AppendAllText(Path.Combine(folder, "note.mime"), name + "\t" + resource.Mime + "\n");
            }
            return ReadNote(folder, false);
        }
    }
}
