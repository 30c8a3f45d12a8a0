using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRo.App.Services.Diagnostics;

/// <summary>
/// A new mail to support in the user's default mail client, through Windows Simple MAPI
/// (MAPISendMailW), with a file attached: the one way a desktop app hands an attachment to
/// whatever mail program is installed.
/// </summary>
public static class MailDraftSender
{
    private const uint MapiLogonUi = 0x1;
    private const uint MapiDialog = 0x8;
    private const uint MapiTo = 1;
    private const uint SuccessSuccess = 0;
    private const uint MapiUserAbort = 1;

    /// <summary>Opens the draft, filed under the conversation <paramref name="id"/>. True once the
    /// client showed it (sent or closed); false when there is no MAPI mail client or it refused.</summary>
    public static Task<bool> OpenWithAttachmentAsync(string id, string subject, string body, string path)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The compose window is modal to the call, and mail clients expect an STA thread: it gets
        // one of its own, so the UI thread never waits on it.
        var thread = new Thread(() => done.SetResult(Send(id, subject, body, path))) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static bool Send(string id, string subject, string body, string path)
    {
        nint recips = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDesc>());
        nint files = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>());
        Marshal.StructureToPtr(new MapiRecipDesc { RecipClass = MapiTo, Name = SupportEmail.Address, Address = "SMTP:" + SupportEmail.Address }, recips, false);
        // Position uint.MaxValue: the client places the attachment itself.
        Marshal.StructureToPtr(new MapiFileDesc { Position = uint.MaxValue, PathName = path, FileName = Path.GetFileName(path) }, files, false);
        try
        {
            var message = new MapiMessage
            {
                Subject = subject, NoteText = body, ConversationId = id,
                RecipCount = 1, Recips = recips, FileCount = 1, Files = files,
            };
            return MAPISendMailW(0, 0, message, MapiLogonUi | MapiDialog, 0) is SuccessSuccess or MapiUserAbort;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            Marshal.DestroyStructure<MapiRecipDesc>(recips);
            Marshal.DestroyStructure<MapiFileDesc>(files);
            Marshal.FreeHGlobal(recips);
            Marshal.FreeHGlobal(files);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class MapiMessage
    {
        public uint Reserved;
        public string? Subject;
        public string? NoteText;
        public string? MessageType;
        public string? DateReceived;
        public string? ConversationId;
        public uint Flags;
        public nint Originator;
        public uint RecipCount;
        public nint Recips;
        public uint FileCount;
        public nint Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiRecipDesc
    {
        public uint Reserved;
        public uint RecipClass;
        public string? Name;
        public string? Address;
        public uint EntryIdSize;
        public nint EntryId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDesc
    {
        public uint Reserved;
        public uint Flags;
        public uint Position;
        public string? PathName;
        public string? FileName;
        public nint FileType;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint MAPISendMailW(nint session, nint uiParam, MapiMessage message, uint flags, uint reserved);
}
