using System;
using System.IO;
using Zenrofen.VPR.VPR28Extension;

namespace Zenrofen.VPR.VPR28HighElevationCopy {
    //----------------------------------------------------------------------
    // Function/Script Name: VPR28HighElevationCopy
    //
    // Description:
    //  Allows copying to a protected server share.
    //
    //  If the arguments contains a string token representing an IPC port, that port is used
    //  to read binary messages from a stream. The following messages are supported:
    //
    //  IpcHelper.CopyFileMessageId <String source path> <String destination path>
    //      copies the contents of the source file to the destination file. Returns Int32 0 if
    //      the file was copied successfully, Int32 1 if the source file or the destination
    //      folder does not exist, or Int32 2 if the copy failed.
    //
    //  Any other message ends the session.
    //
    //  Exits with code 1 on error.
    //
    public class Program {
        private static void Main(string[] arguments) {
            try {
                if (arguments.Length == 1) {
                    int port;
                    if (int.TryParse(arguments[0], out port)) {
                        using (Stream stream = IpcHelper.Connect(port))
                        using (BinaryReader reader = new BinaryReader(stream))
                        using (BinaryWriter writer = new BinaryWriter(stream)) {
                            while (true) {
                                int messageId = reader.ReadInt32();
                                if (messageId == IpcHelper.CopyFileMessageId) {
                                    // We've been asked to copy a file
                                    string sourcePath = reader.ReadString();
                                    string destinationPath = reader.ReadString();

                                    try {
                                        if (File.Exists(sourcePath) && Directory.Exists(Path.GetDirectoryName(destinationPath))) {
                                            if (File.Exists(destinationPath)) {
                                                try {
                                                    File.SetAttributes(destinationPath, FileAttributes.Normal);
                                                } catch (Exception) {
                                                }
                                            }
                                            File.Copy(sourcePath, destinationPath, true);
                                            writer.Write(0);

                                        } else {
                                            writer.Write(1);
                                        }
                                    } catch (Exception) {
                                        writer.Write(2);
                                    }

                                    writer.Flush();
                                } else {
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch (Exception) {
                Environment.Exit(1);
            }
        }
    }
}
