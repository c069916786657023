using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace QualeTra.Helpers
{
    public static class FileResultToBase64Converter
    {
        // The picked or taken file's bytes as base64.
        public static async Task<string> Convert(FileResult file)
        {
            using (Stream stream = await file.OpenReadAsync())
            using (MemoryStream memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                return System.Convert.ToBase64String(memory.ToArray());
            }
        }
    }
}
