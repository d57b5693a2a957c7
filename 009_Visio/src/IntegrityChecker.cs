using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

internal class IntegrityChecker
{
    internal static unsafe void VerifyImage()
    {
        Module module = typeof(IntegrityChecker).Module;
        // Returns -1 when the module has no native image, and the check is then skipped.
        byte* imageBase = (byte*)(void*)Marshal.GetHINSTANCE(module);
        if ((nint)imageBase == -1)
        {
            return;
        }
        string moduleName = module.FullyQualifiedName;
        // A name starting with '<' is treated as a file-layout image, so sections are located by
        // raw file offset rather than by virtual address.
        bool fileLayout = moduleName.Length > 0 && moduleName[0] == '<';
        // Offset 60 holds the offset of the PE signature. The section count is 6 bytes past it,
        // and the optional header size is 20 bytes past it.
        byte* ntHeaders = imageBase + *(uint*)(imageBase + 60);
        ushort sectionCount = *(ushort*)(ntHeaders + 6);
        ushort optionalHeaderSize = *(ushort*)(ntHeaders + 20);
        uint* section = (uint*)(ntHeaders + 24 + optionalHeaderSize);
        uint hash0 = 1434867668U;
        uint hash1 = 1577938225U;
        uint hash2 = 1410737015U;
        uint hash3 = 1046367879U;
        uint storedHash = 0U;
        for (int i = 0; i < sectionCount; i++)
        {
            // Identifies a section by multiplying the first two words of its 8-byte name.
            uint nameHash = section[0] * section[1];
            section += 2;
            if (nameHash == 2381882584U || nameHash == 1118119882U)
            {
                // After the name, section[0] is the virtual size. Shifting right by 2 converts
                // bytes to 32-bit words.
                uint wordCount = section[0] >> 2;
                uint offset = fileLayout ? section[3] : section[1];
                uint* data = (uint*)(imageBase + offset);
                if (nameHash == 2381882584U)
                {
                    // In the marked section, the first 2 words and the last 27 words are kept out
                    // of the hash. The word read last among those 27 is the expected value.
                    data += 2;
                    wordCount -= 2U;
                    wordCount -= 27U;
                }
                for (uint j = 0U; j < wordCount; j++)
                {
                    uint word = *(data++);
                    uint next = (hash0 ^ word) + (hash1 + hash2) + hash3;
                    hash0 = hash1;
                    hash1 = hash2;
                    hash2 = hash3;
                    hash3 = next;
                }
                if (nameHash == 2381882584U)
                {
                    for (uint k = 0U; k < 27U; k++)
                    {
                        storedHash = *(data++);
                    }
                }
            }
            // Skips the remaining 8 words, so each step covers one 40-byte section entry.
            section += 8;
        }
        if (storedHash != hash3)
        {
            // Ends the process immediately, without running finally blocks or handlers.
            IntegrityChecker.FailFastExit();
        }
    }

    internal static void FailFastExit()
    {
        Environment.FailFast(null);
    }
}
