using System.Collections.Generic;
using System.IO;

namespace CosmixSetup
{
    //
    // Every move that puts a new file in place or an old one aside, kept so that a job that
    // fails half way can put the folder back as it was.
    //
    internal sealed class Moves
    {
        private readonly List<KeyValuePair<string, string>> done = new List<KeyValuePair<string, string>>();

        public void Move(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            Files.Retry(() => File.Move(from, to));
            done.Add(new KeyValuePair<string, string>(from, to));
        }

        // Latest first, so a file set aside goes back only after its replacement left. True
        // when every file went back.
        public bool Undo()
        {
            bool all = true;
            for (int i = done.Count - 1; i >= 0; i--)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(done[i].Key));
                    Files.Retry(() => File.Move(done[i].Value, done[i].Key));
                }
                catch
                {
                    all = false;
                }
            }
            done.Clear();
            return all;
        }
    }
}
