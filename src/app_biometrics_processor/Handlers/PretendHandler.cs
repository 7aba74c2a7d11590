/*
 * Accepts a multipart upload and writes its first file into a fixed local folder. It creates the
 * folder when it is absent, then answers OK with no body.
 */
#region Imports

using Microsoft.AspNetCore.Http;

#endregion

namespace app_biometrics_processor.Handlers
{
    public class PretendHandler
    {
        #region Endpoint methods

        internal static async Task<IResult> PretendAsync(HttpContext context)

        {
            // Indexing at zero throws when the form holds no files.
            var file = context.Request.Form.Files[0];
            string folderName = "C:\\test\\";
            // Path.GetFileName keeps only the last segment of the client-supplied name, so the
            // file lands directly in the folder. FileMode.Create below overwrites a file of the
            // same name.
            string pathToSave = Path.Combine(folderName, Path.GetFileName(file.FileName));

            if (!Directory.Exists(folderName))
            {
                Directory.CreateDirectory(folderName);
            }

            using (var fileStream = new FileStream(pathToSave, FileMode.Create))
            {
                await file.CopyToAsync(fileStream);
                fileStream.Flush();
            }

            return Results.Ok(null);
        }

        #endregion
    }
}
