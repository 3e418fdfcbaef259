/*
 * Copies, creates, deletes, zips and resolves files under Unity's persistent data folder, and
 * renders mesh files into 512x512 preview textures. Awake caches the persistent path, and Start
 * publishes the preview material to a static field, so the static helpers work only after both
 * have run on some instance. Paths returned by the save, create and copy methods are relative and
 * start with "/", and getAbsolutePath joins them back onto the persistent path. A preview flows
 * from createPreview to loadMeshStatic (existence and extension check), then to readMeshAsync
 * (parse on the thread pool), and finally to a temporary GameObject rendered by the preview
 * generator.
 */
using System;
using System.IO;
using RuntimePreviewGeneratorNamespace;
using UnityEngine;
using g3;
using System.Threading.Tasks;
using System.Diagnostics;
using SimpleFileBrowser;
using System.Collections.Generic;
using System.IO.Compression;

public class FileLoaderDataSource : MonoBehaviour
{
    public Material previewMaterial;
    /// <summary>
    /// Static copy of the inspector material, read by the static createPreview, which cannot reach
    /// instance fields.
    /// </summary>
    static private Material previewMaterialStatic;
    private string AppPersitentPath;
    /// <summary>
    /// Static copy read by the static path helpers; it stays null until Awake has run on some
    /// instance.
    /// </summary>
    static private string AppPersitentPathStatic;

    private void Awake()
    {
        AppPersitentPath = Application.persistentDataPath;
        UnityEngine.Debug.Log("PersistenDataPath: " + Application.persistentDataPath);

        AppPersitentPathStatic = AppPersitentPath;
    }

    void Start()
    {

        previewMaterialStatic = previewMaterial;
        // Both scratch folders under patients are wiped on every start, and an empty "blank" file
        // is created afterwards so the export folder exists again.
        deleteFolder(PatientRepository.patientJawTmpFolder);
        deleteFolder(ExportJawsManager.exportTmpFolder);
        createFile("blank", ExportJawsManager.exportTmpFolder);
        OSHelper.debugPreprocesors();

    }

    /// <summary>
    /// Overwrites any file of the same name in tmp and returns the path relative to the persistent
    /// folder, e.g. "notes.txt" gives "/tmp/notes.txt".
    /// </summary>
    public string saveTextToFile(string path, string text)
    {
        Directory.CreateDirectory(AppPersitentPath + "/tmp/");
        File.WriteAllText(AppPersitentPath + "/tmp/" + path, text);
        return "/tmp/" + path;
    }

    /// <summary>
    /// Creates the folder if missing and an empty file, truncating an existing one; Dispose
    /// releases the handle File.Create opens.
    /// </summary>
    public string createFile(string name, string folderName)
    {
        Directory.CreateDirectory(AppPersitentPath + "/patients/" + folderName);
        File.Create(AppPersitentPath + "/patients/" + folderName + "/" + name).Dispose();
        return "/patients/" + folderName + "/" + name;
    }

    /// <summary>
    /// The source path is used as given; the destination keeps the source's file name, and an
    /// existing file there is overwritten.
    /// </summary>
    public string copyFileAbsolute(string path, string folderName)
    {
        string name = System.IO.Path.GetFileName(path);

        Directory.CreateDirectory(AppPersitentPath + "/patients/" + folderName);
        string destinationPath = AppPersitentPath + "/patients/" + folderName + "/" + name;
        File.Copy(path, destinationPath, true);
        return "/patients/" + folderName + "/" + name;
    }

    /// <summary>
    /// The source is appended to the persistent path with no separator, so it must start with "/"
    /// like the values these methods return, e.g. "/tmp/notes.txt" is read from the persistent
    /// folder plus "/tmp/notes.txt".
    /// </summary>
    public string copyFileRelative(string path, string folderName)
    {
        string name = System.IO.Path.GetFileName(path);

        Directory.CreateDirectory(AppPersitentPath + "/patients/" + folderName);
        string destinationPath = AppPersitentPath + "/patients/" + folderName + "/" + name;
        File.Copy(AppPersitentPath + path, destinationPath, true);
        return "/patients/" + folderName + "/" + name;
    }

    public async Task<Texture2D> loadMesh(string path)
    {
        return await createPreview(path);
    }

    /// <summary>
    /// Returns null when the file is missing or its extension is not a supported model extension.
    /// The caller owns the returned texture, while the temporary object and mesh are destroyed
    /// here.
    /// </summary>
    public async static Task<Texture2D> createPreview(string path)
    {
        var totalSw = Stopwatch.StartNew();
        // The logged time covers parsing, any normal computation and conversion to a Unity mesh.
        Mesh mesh = await loadMeshStatic(getAbsolutePath(path));
        UnityEngine.Debug.Log($"[preview] mesh load+convert: {totalSw.ElapsedMilliseconds} ms ({path})");
        if (mesh == null)
        {
            return null;
        }

        GameObject gameObject = new GameObject("TempPreview"); // vytvoření tempu pro renderování

        gameObject.AddComponent<MeshFilter>();
        gameObject.AddComponent<MeshRenderer>();
        gameObject.GetComponent<MeshFilter>().mesh = mesh;
        gameObject.GetComponent<MeshRenderer>().material = FileLoaderDataSource.previewMaterialStatic;

        // This sets a static on the generator, so the colour also applies to any later preview
        // made through it.
        RuntimePreviewGenerator.BackgroundColor = TeldezoNativeColors.backgroundInverted;
        totalSw.Restart();
        Texture2D tex = RuntimePreviewGenerator.GenerateModelPreview(gameObject.transform, 512, 512, false);
        UnityEngine.Debug.Log($"[preview] render: {totalSw.ElapsedMilliseconds} ms");
        // Only the texture survives; Unity's Destroy takes effect at the end of the frame.
        GameObject.Destroy(gameObject);
        UnityEngine.Object.Destroy(mesh);
        return tex;
    }

    /// <summary>
    /// Deletes the folder and everything in it recursively; a missing folder is only logged.
    /// </summary>
    public void deleteFolder(string name)
    {
        string folderPath = AppPersitentPath + "/patients/" + name;
        UnityEngine.Debug.Log("Deleting folder " + folderPath);
        if (Directory.Exists(folderPath))
        {
            Directory.Delete(AppPersitentPath + "/patients/" + name, true);
        }
        else
        {
            UnityEngine.Debug.Log("Directory" + name + " does not exist no need to delete");
        }
    }

    /// <summary>
    /// Builds the archive in the export scratch folder, replacing any archive of the same name, and
    /// returns its absolute path.
    /// </summary>
    public string createZipFile(List<string> toZipUrls, string finalName)
    {
        var outputPath = getAbsolutePathInPatientsFolder(finalName, ExportJawsManager.exportTmpFolder);

        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        UnityEngine.Debug.Log("Saving ZIP to :" + outputPath);
        var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create);

        for (int i = 0; i < toZipUrls.Count; i++)
        {
            string url = toZipUrls[i];
            // The entry name is just file name plus extension, so the archive is flat with no
            // folders.
            string iterName = Path.GetFileNameWithoutExtension(url) + Path.GetExtension(url);
            var fileToCompress = zip.CreateEntry(iterName);

            using var fileStream = File.OpenRead(url);
            using var entryStream = fileToCompress.Open();

            fileStream.CopyTo(entryStream);
            fileStream.Close();
            entryStream.Close();

            fileStream.Dispose();
            entryStream.Dispose();

            // Each source file is deleted once it has been copied, so the listed files are
            // consumed by zipping.
            File.Delete(url);
        }

        // Disposing the archive writes its central directory; before this the file on disk is
        // incomplete.
        zip.Dispose();
        return outputPath;
    }

    async private static Task<Mesh> loadMeshStatic(string path)
    {
        if (!File.Exists(path))
        {
            UnityEngine.Debug.LogWarning("Cant load mesh file does not exist " + path);
            return null;
        }
        bool supported = false;
        // The path's ending must match one of the model extensions exactly, as EndsWith here is
        // case-sensitive.
        foreach (LoadableFileExtension extension in LoadableFileExtensionMethods.getModelExtensions())
        {
            if (path.EndsWith(LoadableFileExtensionMethods.getExtension(extension)))
            {
                supported = true;
                break;
            }
        }

        if (supported)
        {
            // Parse + normals off the main thread via Task.Run thread pool.
            DMesh3 dmesh = await readMeshAsync(path);
            return g3UnityUtils.DMeshToUnityMesh(dmesh, false);
        }
        else
        {
            UnityEngine.Debug.LogWarning("Unsupported extenstion " + path);
            return null;
        }
    }

    /// <summary>
    /// Returns the first item of the reader's result. When normals are missing, a placeholder up
    /// vector is enabled first, and then each vertex normal is replaced by the area-weighted
    /// average of its surrounding faces.
    /// </summary>
    static async Task<DMesh3> readMeshAsync(string path)
    {
        return await Task.Run(() =>
        {
            DMesh3 mesh = StandardMeshReader.ReadMesh(path).Item1;
            if (mesh != null && !mesh.HasVertexNormals)
            {
                mesh.EnableVertexNormals(new Vector3f(0, 1, 0));
                var normals = new MeshNormals(mesh, MeshNormals.NormalsTypes.Vertex_OneRingFaceAverage_AreaWeighted);
                normals.Compute();
                normals.CopyTo(mesh);
            }
            return mesh;
        });
    }

    /// <summary>
    /// Joined with no separator, so the path must begin with "/".
    /// </summary>
    static public bool folderExist(string path)
    {
        return Directory.Exists(AppPersitentPathStatic + path);
    }

    static public bool fileExist(string path)
    {
        string parsedPath = getAbsolutePath(path);
        return File.Exists(parsedPath);
    }

    /// <summary>
    /// True for a null or empty path, a missing file or a zero-byte file; false only for an
    /// existing file with at least one byte.
    /// </summary>
    static public bool isFileEmpty(string path)
    {
        if (path == null || path == "")
        {
            return true;
        }

        if (!fileExist(path))
        {
            UnityEngine.Debug.LogWarning("File " + path + " does not exist");
            return true;
        }

        FileInfo fileInfo = new System.IO.FileInfo(getAbsolutePath(path));
        if (fileInfo == null || fileInfo.Length == 0)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// A rooted path is returned unchanged only when a file exists there. Anything else, including
    /// a rooted path to a missing file, is joined onto the persistent path with "/", e.g.
    /// "patients/a/x.stl" gives the persistent path plus "/patients/a/x.stl".
    /// </summary>
    static public string getAbsolutePath(string path)
    {
        if (path == null)
        {
            return null;
        }
        UnityEngine.Debug.Log("GetAbsolutePath: " + path);

        if (Path.IsPathRooted(path))
        {
            if (File.Exists(path))
            {
                UnityEngine.Debug.Log("GetAbsolutePath rooted path: " + path);
                return path;
            }
        }

        UnityEngine.Debug.Log("GetAbsolutePath total path: " + AppPersitentPathStatic + "/" + path);
        return AppPersitentPathStatic + "/" + path;
    }

    /// <summary>
    /// Pure string building with no existence check; a null path gives null.
    /// </summary>
    static public string getAbsolutePathInPatientsFolder(string path, string folder)
    {
        if (path == null)
        {
            return null;
        }

        return AppPersitentPathStatic + "/patients/" + folder + "/" + path;

    }

    /// <summary>
    /// Drops both folder and extension, e.g. "/patients/a/jaw.stl" gives "jaw".
    /// </summary>
    static public string getFileName(string path)
    {
        return System.IO.Path.GetFileNameWithoutExtension(path);
    }

}
