/*
 * Keeps a local client folder in step with a server-side file list. After a version check it
 * fetches the list and compares it with the locally saved manifest, or on repair with hashes of
 * the files on disk. It then deletes stale files, downloads changed ones and, once keys are
 * present, decrypts files that were preloaded earlier. CheckForUpdates chains two
 * LoginServerRequest callbacks and fills the file lists; StartFileDownload and StartFileUnlock
 * each start one DownloadRequest per call. Update pumps those requests, starts the next one when
 * all running ones report complete, and redraws the progress text from the shared stage field.
 * Each finished file is written and recorded in the manifest, which is saved at once, so a later
 * run resumes from what already succeeded.
 */
using UnityEngine;
using SimpleJSON;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Runtime.InteropServices;

public class DownloadWindow : MonoBehaviour {
	public UILabel progress;
	public UILabel repair;
	public PlayButton playButton;
	public GameObject repairButton;
	public LoginWindow loginWindow;
	public OutOfDateWindow outOfDateWindow;

	/// <summary>
	/// Binds the C library chmod so written files get an explicit permission mode; callers ignore
	/// its return value, so a failed chmod does not stop the update.
	/// </summary>
	[DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
	private static extern int sys_chmod(string path, uint mode);

	/// <summary>
	/// The single in-flight server request (version check, file list fetch or release poll); Update
	/// pumps it, and CheckForUpdates stops any previous one before starting anew.
	/// </summary>
	private LoginServerRequest request = null;
	/// <summary>
	/// Running transfers or decryptions keyed by their index in filesToUpdate or filesToUnlock; a
	/// callback acts only if its key is still present, so once StopDownload clears this map, late
	/// callbacks from stopped requests do nothing.
	/// </summary>
	private Dictionary<int, DownloadRequest> downloads = new Dictionary<int, DownloadRequest>();

	/// <summary>
	/// Aborted is the starting value and makes Update return at once until Show starts a check;
	/// every other value selects one progress message in Update.
	/// </summary>
	enum DownloadStage {
		Aborted,
		CheckingForUpdates,
		CheckForUpdateError,
		UpToDate,
		UpToDatePreload,
		Downloading,
		DownloadError,
		Unlocking,
		UnlockError,
		Preloaded,
		Complete,
		Unlocked
	};

	/// <summary>
	/// One file entry as read from the server list or the saved manifest; a null key marks a
	/// preload entry, stored as the string preload in JSON, whose bytes are checked against the
	/// encrypted length and hash and saved under a .preload suffix.
	/// </summary>
	struct FileData {
		public string path;
		public int length;
		public int encryptedLength;
		public string hash;
		public string encryptedHash;
		public byte[] key;
	};
	
	private DownloadStage stage = DownloadStage.Aborted;
	/// <summary>
	/// Sum of encrypted lengths of the files to download and the divisor of the download
	/// percentage; it is kept at least 1 so the division in Update never divides by zero.
	/// </summary>
	private long totalSize = 0;
	/// <summary>
	/// Same as totalSize but summed over files to decrypt, and the divisor while unlocking.
	/// </summary>
	private long unlockSize = 0;
	/// <summary>
	/// Bytes finished so far: a completed file adds its full encrypted length and a failed one adds
	/// the progress it had reached; Update adds the live progress of running requests on top.
	/// </summary>
	private long downloadedSize = 0;
	private string error;

	/// <summary>
	/// Compared with api_version in the version reply; any other value hides the play and repair
	/// buttons and shows the out-of-date window instead of checking files.
	/// </summary>
	private static int expectedLoginVersion = 1;

	private string username;
	private string session;

	/// <summary>
	/// JSON record of what is installed locally, shaped as an object with a files array; it is
	/// edited entry by entry and rewritten to the manifest file in Application.dataPath after each
	/// file, so the saved state follows the disk.
	/// </summary>
	private SimpleJSON.JSONNode lastManifest = null;
	/// <summary>
	/// Server file list for this platform keyed by path; the three lists below hold paths into it.
	/// </summary>
	private Dictionary<string, FileData> currentFiles = null;
	private List<string> filesToDelete = null;
	private List<string> filesToUpdate = null;
	private List<string> filesToUnlock = null;
	/// <summary>
	/// Next index to start in filesToUpdate or filesToUnlock, advanced when a request starts;
	/// completedFiles counts only successful callbacks, and a list is finished when it equals the
	/// list's count.
	/// </summary>
	private int currentFileIndex = 0;
	private int completedFiles = 0;
	/// <summary>
	/// True when the server reports the build as not released or any entry carries the preload key;
	/// a run then stops at a preload stage instead of unlocking or enabling play.
	/// </summary>
	private bool isPreload = false;

	/// <summary>
	/// Resolves a manifest path under the client folder inside Application.dataPath and rejects any
	/// result outside it. For example, ../x normalises to a sibling of that folder, fails the
	/// prefix test and throws UnauthorizedAccessException; each caller catches this and either logs
	/// it or turns it into an error stage.
	/// </summary>
	private string PathToDownloadedFile(string path) {
		string baseDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "PwnAdventure3"));
		string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, path));
		// Appending one separator makes the prefix test match whole folder names, so a sibling
		// folder whose name merely starts with the same text is rejected too.
		string basePrefix = baseDir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
		if (!fullPath.StartsWith(basePrefix, StringComparison.Ordinal)) {
			throw new UnauthorizedAccessException("Path is outside of the client folder: " + path);
		}
		return fullPath;
	}
	
	/// <summary>
	/// Overwrites the entry whose path matches, or appends one when none does, so repeated saves of
	/// a path do not add entries. Keys are saved as lower-case hex with two digits per byte, so
	/// bytes 0x0A 0xFF become 0aff. A null key is saved as the preload marker, which
	/// CheckForUpdates reads back as null.
	/// </summary>
	private void UpdateFileInManifest(string path, FileData file) {
		for (int i = 0; i < lastManifest["files"].Count; i++) {
			if (lastManifest["files"][i]["path"] == path) {
				lastManifest["files"][i]["length"].AsInt = file.length;
				lastManifest["files"][i]["encrypted_length"].AsInt = file.encryptedLength;
				lastManifest["files"][i]["hash"] = file.hash;
				lastManifest["files"][i]["encrypted_hash"] = file.encryptedHash;
				if(file.key == null){
					lastManifest["files"][i]["key"] = "preload";
				} else {
					string keyString = string.Empty;
					for (int j = 0; j < file.key.Length; j++) {
						keyString += file.key[j].ToString("x2");
					}
					lastManifest["files"][i]["key"] = keyString;
				}
				return;
			}
		}
		// Assigning into one past the end relies on SimpleJSON creating the element on first
		// assignment, which is how the new entry is appended.
		int index = lastManifest["files"].Count;
		lastManifest["files"][index]["path"] = path;
		lastManifest["files"][index]["length"].AsInt = file.length;
		lastManifest["files"][index]["encrypted_length"].AsInt = file.encryptedLength;
		lastManifest["files"][index]["hash"] = file.hash;
		lastManifest["files"][index]["encrypted_hash"] = file.encryptedHash;
		if(file.key == null){
			lastManifest["files"][index]["key"] = "preload";
		} else {
			string keyString = string.Empty;
			for (int j = 0; j < file.key.Length; j++) {
				keyString += file.key[j].ToString("x2");
			}
			lastManifest["files"][index]["key"] = keyString;
		}
	}
	
	/// <summary>
	/// Drops the first entry with the given path; a path that is not present leaves the manifest
	/// unchanged.
	/// </summary>
	private void RemoveFileFromManifest(string path) {
		for (int i = 0; i < lastManifest["files"].Count; i++) {
			if (lastManifest["files"][i]["path"] == path) {
				lastManifest["files"].Remove(i);
				return;
			}
		}
	}
	
	/// <summary>
	/// Stops every running request and empties the map, so their callbacks, which check the map
	/// first, have no effect if they still fire.
	/// </summary>
	private void StopDownload() {
		foreach (DownloadRequest request in downloads.Values) {
			request.Stop();
		}
		downloads.Clear();
	}

	/// <summary>
	/// Runs after the last download succeeds, or directly when only deletions or unlocks were
	/// found. It removes files that are no longer in the server list, saves the manifest and then
	/// picks the next stage. A deletion failure stops at the first failing file and leaves the
	/// manifest unsaved.
	/// </summary>
	private void OnDownloadsComplete(){
		foreach (string rcFile in filesToDelete) {
			try {
				if (System.IO.File.Exists(PathToDownloadedFile(rcFile))){
					System.IO.File.Delete(PathToDownloadedFile(rcFile));
				}
				RemoveFileFromManifest(rcFile);
			} catch (Exception e) {
				Debug.Log(e.ToString());
				stage = DownloadStage.DownloadError;
				error = "Unable to delete " + rcFile;
				return;
			}
		}

		try {
			System.IO.File.WriteAllText(System.IO.Path.Combine(Application.dataPath, "manifest"), lastManifest.ToString());
		} catch (Exception e) {
			Debug.Log(e.ToString());
			stage = DownloadStage.DownloadError;
			error = "Unable to save updated manifest.";
			return;
		}

		// A preload run ends here even if unlocks are pending and play stays disabled; the release
		// poll in Update later restarts the check.
		if (isPreload) {
			stage = DownloadStage.Preloaded;
			return;
		} else if (filesToUnlock.Count > 0){
			//next stage unlock
			stage = DownloadStage.Unlocking;
			
			//start first preloaded client file unlock
			downloadedSize = 0;
			// The unlock pass reuses the index and counters over filesToUnlock, so they restart
			// from zero; downloadedSize is reset for the same reason, and progress is then
			// measured against unlockSize.
			currentFileIndex = 0;
			completedFiles = 0;
			StartFileUnlock();
		} else {
			// Nothing is left to decrypt, so the client is ready and the play button is enabled
			// again.
			stage = DownloadStage.Complete;
			playButton.GetComponent<Collider>().enabled = true;
			playButton.GetComponent<UIButton>().UpdateColor(true, false);
		}
	}
	
	/// <summary>
	/// Called once completedFiles reaches the unlock count; it enables play the same way as a
	/// finished download.
	/// </summary>
	private void OnUnlocksComplete() {
		stage = DownloadStage.Unlocked;
		playButton.GetComponent<Collider>().enabled = true;
		playButton.GetComponent<UIButton>().UpdateColor(true, false);
	}

	/// <summary>
	/// Starts one download for the file at currentFileIndex and advances the index; Update calls it
	/// again only when every running request reports complete. The callback checks length and hash,
	/// writes the file and deletes the other variant (plain or .preload). It then records the file
	/// in the manifest, saves it and calls OnDownloadsComplete after the last success.
	/// </summary>
	private void StartFileDownload(){
		// Copying the index into a local gives the callback its own value, while the field keeps
		// moving as later files start.
		int fileIndex = currentFileIndex++;
		FileData info = currentFiles[filesToUpdate[fileIndex]];
		downloads.Add(fileIndex, new DownloadRequest(info.encryptedHash, info.key, delegate(bool ok, byte[] data, byte[] hash) {
			// A missing key means StopDownload already cancelled this request, so its result is
			// ignored.
			if (downloads.ContainsKey(fileIndex)) {
				// Read before removal so a failed file still counts the bytes it had reached in
				// the progress total.
				int progress = downloads[fileIndex].progress;
				downloads.Remove(fileIndex);
				if (ok) {
					try {
						int expectedLength = info.length;
						string expectedHash = info.hash;
						// Preload entries stay encrypted on disk, so they are checked against the
						// encrypted length and hash rather than the plain ones.
						if(info.key == null){
							expectedLength = info.encryptedLength;
							expectedHash = info.encryptedHash;
						}
						if (data.Length != expectedLength) {
							//incorrect patch file size
							downloadedSize += progress;
							stage = DownloadStage.DownloadError;
							error = "Download of " + filesToUpdate[fileIndex] + " is corrupt (invalid length).";
							StopDownload();
						} else {
							System.Text.StringBuilder hashString = new StringBuilder();
							for (int i = 0; i < hash.Length; i++) {
								hashString.Append(hash[i].ToString("X2"));
							}
							// Hex digits are compared without regard to case, so a server hash in
							// either case matches.
							if (hashString.ToString().ToLower() != expectedHash.ToLower()) {
								//incorrect patch file hash
								downloadedSize += progress;
								stage = DownloadStage.DownloadError;
								error = "Download of " + filesToUpdate[fileIndex] + " is corrupt (hash mismatch).";
								StopDownload();
							} else {
								//patch file is good, apply it now
								try {
									string path = PathToDownloadedFile(filesToUpdate[fileIndex]);
									if(info.key == null){
										// The .preload suffix keeps the encrypted copy apart from
										// the playable file until StartFileUnlock writes the
										// decrypted one.
										path = path + ".preload";
									}
									System.IO.Directory.CreateDirectory(new System.IO.FileInfo(path).Directory.FullName);
									System.IO.File.WriteAllBytes(path, data);
									sys_chmod(path, 509);
									// Deleting the other variant leaves the path with only the
									// copy just written.
									if(info.key == null){
										if (System.IO.File.Exists(PathToDownloadedFile(filesToUpdate[fileIndex]))) {
											System.IO.File.Delete(PathToDownloadedFile(filesToUpdate[fileIndex]));
										}
									} else {
										if (System.IO.File.Exists(PathToDownloadedFile(filesToUpdate[fileIndex] + ".preload"))) {
											System.IO.File.Delete(PathToDownloadedFile(filesToUpdate[fileIndex] + ".preload"));
										}
									}
								} catch(Exception e) {
									Debug.Log(e.ToString());
									downloadedSize += progress;
									stage = DownloadStage.DownloadError;
									error = "Error writing " + filesToUpdate[fileIndex];
									StopDownload();
									return;
								}
								// Saving after every file lets a later run skip files already
								// finished, even if this run is interrupted.
								UpdateFileInManifest(filesToUpdate[fileIndex], info);
								try {
									System.IO.File.WriteAllText(System.IO.Path.Combine(Application.dataPath, "manifest"), lastManifest.ToString());
								} catch (Exception e) {
									Debug.Log(e.ToString());
									downloadedSize += progress;
									stage = DownloadStage.DownloadError;
									error = "Unable to save updated manifest.";
									StopDownload();
									return;
								}
								
								//free memory
								GC.Collect();
								// Adds the encrypted length rather than the data length, matching
								// how totalSize was summed.
								downloadedSize += info.encryptedLength;
								completedFiles++;
								// Completion is judged by the count of successes, so any failure
								// keeps this below the total and leaves the stage at its error.
								if (completedFiles == filesToUpdate.Count) {
									OnDownloadsComplete();
								}
							}
						}
					} catch (Exception e) {
						Debug.Log(e.ToString());
						downloadedSize += progress;
						stage = DownloadStage.DownloadError;
						error = "Error processing " + filesToUpdate[fileIndex];
						StopDownload();
					}
				} else {
					downloadedSize += progress;
					stage = DownloadStage.DownloadError;
					error = "Unable to download " + filesToUpdate[fileIndex];
					StopDownload();
				}
			}
		}));
	}

	/// <summary>
	/// Decrypts one preloaded file by opening its .preload copy as a stream and giving it, with the
	/// key now known, to a DownloadRequest. The callback verifies the plain length and hash, writes
	/// the plain file, deletes the .preload copy and saves the manifest with the key. With the key
	/// saved, the file no longer counts as an unlock on the next check.
	/// </summary>
	private void StartFileUnlock(){
		int fileIndex = currentFileIndex++;
		FileData info = currentFiles[filesToUnlock[fileIndex]];
		//use a file stream to decrypt instead so we don't use a lot of memory
		Stream input;
		// If opening fails, the stage becomes an error before any request is added, so Update
		// starts no further unlocks.
		try{
			input = System.IO.File.OpenRead(PathToDownloadedFile(filesToUnlock[fileIndex]) + ".preload");
		} catch(Exception e){
			Debug.Log(e.ToString());
			stage = DownloadStage.UnlockError;
			error = "Unable to decrypt " + filesToUnlock[fileIndex];
			return;
		}
		
		downloads.Add(fileIndex, new DownloadRequest(input, info.key, delegate(bool ok, byte[] data, byte[] hash) {
			if (downloads.ContainsKey(fileIndex)) {
				int progress = downloads[fileIndex].progress;
				downloads.Remove(fileIndex);
				if (ok) {
					try {
						// Here the result is the decrypted content, so only the plain length and
						// hash apply.
						if (data.Length != info.length) {
							//incorrect patch file size
							downloadedSize += progress;
							stage = DownloadStage.UnlockError;
							error = "File " + filesToUnlock[fileIndex] + " is corrupt (invalid length).";
							StopDownload();
						} else {
							System.Text.StringBuilder hashString = new StringBuilder();
							for (int i = 0; i < hash.Length; i++) {
								hashString.Append(hash[i].ToString("X2"));
							}
							if (hashString.ToString().ToLower() != info.hash.ToLower()) {
								//incorrect patch file hash
								downloadedSize += progress;
								stage = DownloadStage.UnlockError;
								error = "File " + filesToUnlock[fileIndex] + " is corrupt (hash mismatch).";
								StopDownload();
							} else {
								//patch file is good, apply it now
								try {
									string path = PathToDownloadedFile(filesToUnlock[fileIndex]);
									System.IO.Directory.CreateDirectory(new System.IO.FileInfo(path).Directory.FullName);
									System.IO.File.WriteAllBytes(path, data);
									sys_chmod(path, 509);
									if (System.IO.File.Exists(path + ".preload")) {
										System.IO.File.Delete(path + ".preload");
									}
								} catch(Exception e) {
									Debug.Log(e.ToString());
									downloadedSize += progress;
									stage = DownloadStage.UnlockError;
									error = "Error writing " + filesToUnlock[fileIndex];
									StopDownload();
									return;
								}
								UpdateFileInManifest(filesToUnlock[fileIndex], info);
								try {
									System.IO.File.WriteAllText(System.IO.Path.Combine(Application.dataPath, "manifest"), lastManifest.ToString());
								} catch (Exception e) {
									Debug.Log(e.ToString());
									downloadedSize += progress;
									stage = DownloadStage.UnlockError;
									error = "Unable to save updated manifest.";
									StopDownload();
									return;
								}
								
								//free memory
								GC.Collect();
								// Progress counts the encrypted length, the same measure
								// unlockSize was summed in.
								downloadedSize += info.encryptedLength;
								completedFiles++;
								if (completedFiles == filesToUnlock.Count) {
									OnUnlocksComplete();
								}
							}
						}
					} catch (Exception e) {
						Debug.Log(e.ToString());
						downloadedSize += progress;
						stage = DownloadStage.UnlockError;
						error = "Error processing " + filesToUnlock[fileIndex];
						StopDownload();
					}
				} else {
					downloadedSize += progress;
					stage = DownloadStage.UnlockError;
					error = "Unable to decrypt " + filesToUnlock[fileIndex];
					StopDownload();
				}
			}
		}));
	}

	/// <summary>
	/// Resets all per-run state, disables play, then chains two requests: a version check and, if
	/// the API version matches, the file list fetch. The list is compared with the previous state,
	/// read from the saved manifest or, with repair true, rebuilt by hashing files on disk. Paths
	/// are split into delete, update and unlock sets, after which the client is either marked up to
	/// date or the first download starts.
	/// </summary>
	private void CheckForUpdates(bool repair) {
		if (request != null) {
			request.Stop();
			request = null;
		}

		//Pop open the hood
		playButton.GetComponent<Collider>().enabled = false;
		playButton.GetComponent<UIButton>().UpdateColor(false, false);
		progress.text = "Checking for updates...";
		
		stage = DownloadStage.CheckingForUpdates;
		downloadedSize = 0;
		// Starts at 1 rather than 0 so the progress percentage never divides by zero before the
		// real size is known.
		totalSize = 1;
		filesToDelete = new List<string>();
		filesToUpdate = new List<string>();
		filesToUnlock = new List<string>();
		currentFiles = new Dictionary<string, FileData>();
		currentFileIndex = 0;
		completedFiles = 0;
		lastManifest = null;
		// Only this platform's section of the server reply is read.
		string platform = "mac";
		
		request = new LoginServerRequest("version", null, null, delegate(SimpleJSON.JSONNode versionResponse) {
			request = null;
			if (versionResponse["result"].AsBool) {
				if (versionResponse["api_version"].AsInt != expectedLoginVersion) {
					playButton.gameObject.SetActive(false);
					repairButton.SetActive(false);
					WindowEffects.FadeOut(gameObject, delegate {
						outOfDateWindow.Show();
					});
					return;
				}
			} else {
				// A failed version reply ends the run with play still disabled; Update then shows
				// the error and the repair link.
				stage = DownloadStage.CheckForUpdateError;
				error = "Failed to contact download server.";
				return;
			}
				
			// The path comes from Show, and the username and session are passed through unchanged.
			request = new LoginServerRequest(manifestPath, username, session, delegate(SimpleJSON.JSONNode response) {
				request = null;

				try {
					if (response["result"].AsBool) {
						//populate list of current files
						isPreload = !response["released"].AsBool;
						currentFiles = new Dictionary<string, FileData>();
						foreach (SimpleJSON.JSONNode item in response[platform].AsArray) {
							FileData tmp;
							tmp.path = item["path"].Value;
							tmp.length = item["length"].AsInt;
							tmp.encryptedLength = item["encrypted_length"].AsInt;
							tmp.hash = item["hash"].Value;
							tmp.encryptedHash = item["encrypted_hash"].Value;
							string keyString = item["key"].Value;
							if(keyString == "preload"){
								tmp.key = null;
								isPreload = true;
							} else {
								// Keys arrive as hex with two characters per byte, so 0aff gives
								// bytes 0x0A and 0xFF; integer halving drops an odd trailing
								// character.
								tmp.key = new byte[keyString.Length / 2];
								for (int i = 0; i < keyString.Length / 2; i++) {
									tmp.key[i] = byte.Parse(keyString.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
								}
							}
							// Add throws on a repeated path, which lands in the outer catch and
							// ends the check as an internal error.
							currentFiles.Add(tmp.path, tmp);
						}

						//load our manifest
						Dictionary<string, FileData> prevManifest;
						// Repair ignores the saved manifest and builds a fresh one from the files
						// whose on-disk hash matches; anything missing or mismatched becomes a
						// download.
						if (repair) {
							//repair means no manifest
							lastManifest = JSONNode.Parse("{\"files\": []}");
							//figure out which files are OK, don't check unlocks
							prevManifest = new Dictionary<string, FileData>();
							foreach (string file in currentFiles.Keys) {
								string path = PathToDownloadedFile(file);
								//check file hash
								try {
									if (currentFiles[file].key == null) {
										//preloaded client data
										if (File.Exists(path + ".preload")) {
											//check hash of file here
											FileStream stream = File.OpenRead(path + ".preload");
											// Preload copies were saved encrypted, so their
											// SHA-256 is compared with the encrypted hash.
											Byte[] computedHash = SHA256.Create().ComputeHash(stream);
											stream.Close();
											StringBuilder hashString = new StringBuilder();
											for (int i = 0; i < computedHash.Length; i++) {
												hashString.Append(computedHash[i].ToString("X2"));
											}
											if (hashString.ToString().ToLower() == currentFiles[file].encryptedHash.ToLower()) {
												//file is up to date but not unlocked
												if (prevManifest.ContainsKey(file)){
													prevManifest[file] = currentFiles[file];
												} else {
													prevManifest.Add(file, currentFiles[file]);
												}
												UpdateFileInManifest(file, currentFiles[file]);
											}
										}
									} else {
										//normal unreleased or released client)
										if (File.Exists(path)) {
											//check hash of file here
											FileStream stream = File.OpenRead(path);
											Byte[] computedHash = SHA256.Create().ComputeHash(stream);
											stream.Close();
											StringBuilder hashString = new StringBuilder();
											for (int i = 0; i < computedHash.Length; i++) {
												hashString.Append(computedHash[i].ToString("X2"));
											}
											// A plain file counts as current only if its SHA-256
											// matches the plain hash; its entry then takes the
											// server key, so it is neither downloaded nor
											// unlocked.
											if (hashString.ToString().ToLower() == currentFiles[file].hash.ToLower()) {
												//file is up to date
												if (prevManifest.ContainsKey(file)){
													prevManifest[file] = currentFiles[file];
												} else {
													prevManifest.Add(file, currentFiles[file]);
												}
												UpdateFileInManifest(file, currentFiles[file]);
											}
										}
									}
								} catch (Exception e) {
									// A file that cannot be read is only logged and left out of
									// prevManifest, so it is downloaded again.
									Debug.Log (e.ToString());
								}
							}
							try {
								System.IO.File.WriteAllText(System.IO.Path.Combine(Application.dataPath, "manifest"), lastManifest.ToString());
							} catch (Exception e) {
								Debug.Log(e.ToString());
								stage = DownloadStage.CheckForUpdateError;
								error = "Unable to save updated manifest.";
								return;
							}
						} else {
							// Rebuilds prevManifest from the saved manifest; a later entry with a
							// repeated path overwrites the earlier one.
							prevManifest = new Dictionary<string, FileData> ();
							try {
								if (System.IO.File.Exists(System.IO.Path.Combine(Application.dataPath, "manifest"))) {
									string manifestString = System.IO.File.ReadAllText(System.IO.Path.Combine(Application.dataPath, "manifest"));
									lastManifest = JSONNode.Parse (manifestString);		
									for (int i = 0; i < lastManifest["files"].Count; i++) {
										FileData tmp;
										tmp.path = lastManifest["files"][i]["path"].Value;
										tmp.length = lastManifest["files"][i]["length"].AsInt;
										tmp.encryptedLength = lastManifest["files"][i]["encrypted_length"].AsInt;
										tmp.hash = lastManifest["files"][i]["hash"].Value;
										tmp.encryptedHash = lastManifest["files"][i]["encrypted_hash"].Value;
										string keyString = lastManifest["files"][i]["key"].Value;
										if(keyString == "preload"){
											tmp.key = null;
										} else {
											tmp.key = new byte[keyString.Length / 2];
											for (int j = 0; j < keyString.Length / 2; j++) {
												tmp.key[j] = byte.Parse(keyString.Substring(j * 2, 2), System.Globalization.NumberStyles.HexNumber);
											}
										}
										if (prevManifest.ContainsKey(tmp.path)) {
											prevManifest[tmp.path] = tmp;
										} else {
											prevManifest.Add(tmp.path, tmp);
										}
									}
								}
							} catch (Exception e) {
								// A manifest that cannot be read or parsed is treated as absent,
								// so every file is downloaded.
								Debug.Log(e.ToString());
								prevManifest = new Dictionary<string, FileData>();
								lastManifest = null;
							}
						}
						
						//add manifest if missing
						if (lastManifest == null) {
							lastManifest = JSONNode.Parse("{\"files\": []}");
						}
						
						// Every previously installed path starts out as stale; each path still in
						// the server list is removed from this set below.
						HashSet<string> tmpToDelete = new HashSet<string>(prevManifest.Keys);
						HashSet<string> tmpToUpdate = new HashSet<string>();
						HashSet<string> tmpToUnlock = new HashSet<string>();
						long tmpTotalSize = 0;
						long tmpUnlockSize = 0;
						//check which files need updating/deleting
						foreach (string rcFile in currentFiles.Keys) {
							if (tmpToDelete.Contains(rcFile)) {
								tmpToDelete.Remove(rcFile);
							}
							
							// A file is fetched when it is new or its plain length or encrypted
							// hash differs. Otherwise, if the server now has a key and the local
							// entry was a preload, the file only needs decrypting. For example,
							// matching hashes with a local preload key and a server key of ab12
							// put the file in the unlock set.
							if (!prevManifest.ContainsKey(rcFile) || (currentFiles[rcFile].length != prevManifest[rcFile].length ||
								currentFiles[rcFile].encryptedHash != prevManifest[rcFile].encryptedHash)) {
								//this file either isn't in manifest or doesn't match
								//- either way patch it now
								tmpToUpdate.Add(rcFile);
								//allows us to weight download/decryption in progress bar
								tmpTotalSize += currentFiles[rcFile].encryptedLength;
							} else if (currentFiles[rcFile].key != null && prevManifest[rcFile].key == null) {
								//preloaded file can now be unlocked
								tmpToUnlock.Add(rcFile);
								//allows us to weight download/decryption in progress bar
								tmpUnlockSize += currentFiles[rcFile].encryptedLength;
							}
						}
						
						// With nothing to do, a preload build waits for release with play
						// disabled, while a released build is ready at once.
						if (tmpToUpdate.Count == 0 && tmpToDelete.Count == 0 && tmpToUnlock.Count == 0) {
							//no updates required, done
							if(isPreload) {
								stage = DownloadStage.UpToDatePreload;
							} else {
								stage = DownloadStage.UpToDate;
								//Revert to normal
								playButton.GetComponent<Collider>().enabled = true;
								playButton.GetComponent<UIButton>().UpdateColor(true, false);
							}
						} else {
							filesToDelete = new List<string>(tmpToDelete);
							filesToUpdate = new List<string>(tmpToUpdate);
							filesToUnlock = new List<string>(tmpToUnlock);
							// Clamped to 1 so the percentage never divides by zero when only
							// deletions or unlocks are pending.
							totalSize = tmpTotalSize == 0 ? 1 : tmpTotalSize;
							unlockSize = tmpUnlockSize == 0 ? 1 : tmpUnlockSize;
							stage = DownloadStage.Downloading;
							// With nothing to download, OnDownloadsComplete is called directly to
							// delete files and go on to unlocking.
							if (filesToUpdate.Count > 0) {
								//start first file download
								StartFileDownload();
							} else {
								//nothing to download, start first file unlock
								OnDownloadsComplete();
							}
						}
					} else {
						//logged in but something failed
						stage = DownloadStage.CheckForUpdateError;
						error = response["message"];
					}
				} catch (Exception e) {
					Debug.Log(e.ToString());
					stage = DownloadStage.CheckForUpdateError;
					error = "Internal error.";
				}
			});
		});
	} 
	
	/// <summary>
	/// Request paths chosen by Show: loginPath when a username is given, and stagingPath when
	/// staging is asked for, which overrides both.
	/// </summary>
	public string loginPath = null;
	public string stagingPath = null;
	private string manifestPath;
	
	/// <summary>
	/// Stores the credentials, picks the manifest path (staging over login over the plain manifest
	/// path), fades the window in and starts a check without repair.
	/// </summary>
	public void Show(string name, string sessionToken, bool staging=false){
		username = name;
		session = sessionToken;
		manifestPath = "manifest";
		if (username != null){
			manifestPath = loginPath;
		}
		if (staging) {
			manifestPath = stagingPath;
		}
		WindowEffects.FadeIn(gameObject, null);
		CheckForUpdates(false);
	}

	/// <summary>
	/// Seconds until the next release poll; starting at 0 makes the first poll happen on the first
	/// frame spent in a preload stage.
	/// </summary>
	private float preloadCheckTimer = 0.0f;

	/// <summary>
	/// Each frame it pumps the server request and every transfer, adds live progress to
	/// downloadedSize and starts the next file once all transfers are done. It then rewrites the
	/// status text for the current stage and, in preload stages, polls the server for release every
	/// 30 seconds.
	/// </summary>
	void Update() {
		if(stage == DownloadStage.Aborted){
			return;
		}
		
		if (request != null) {
			request.Update();
		}

		long total = downloadedSize;
		bool allDone = true;
	    // Iterating a copy lets entries be removed from downloads during the loop without breaking
	    // the enumeration.
	    List<DownloadRequest> toUpdate = new List<DownloadRequest>(downloads.Values);
		foreach (DownloadRequest request in toUpdate) {
			total += request.progress;
			request.Update();
			if (!request.downloadComplete) {
				allDone = false;
			}
		}

		// allDone is also true when downloads is empty, which is how the next file starts after
		// the previous callback removed its entry.
		if (stage == DownloadStage.Downloading && allDone && currentFileIndex < filesToUpdate.Count) {
			//start next file download
			StartFileDownload();
		} else if (stage == DownloadStage.Unlocking && allDone && currentFileIndex < filesToUnlock.Count) {
			StartFileUnlock();
		}

		switch (stage) {
			case DownloadStage.CheckingForUpdates: {
				progress.text = "Checking for updates...";
				break;
			}
			case DownloadStage.CheckForUpdateError: {
				progress.text = "Checking for updates...\n\n" +
				"[ffdaa9]" + "Error: " + error;
				repair.gameObject.SetActive(true);
				break;
			}
			case DownloadStage.UpToDate: {
				progress.text = "Checking for updates...\n" +
				"No updates found.\n" +
				"Client is up to date.\n" + "\n" +
				"Ready to play.";
				repair.gameObject.SetActive(true);
				break;
			}
			case DownloadStage.UpToDatePreload: {
				progress.text = "Checking for updates...\n" +
				"No updates found.\n" +
				"Client is up to date.\n" + "\n" +
				"Preload complete.\n" +
				"Waiting for release...";
				repair.gameObject.SetActive(true);
				break;
			}
			// The percentage uses integer division; for example, 5242880 of 10485760 bytes shows
			// 5.0MB/10.0MB (50%).
			case DownloadStage.Downloading: {
				progress.text = "Checking for updates...\n" +
				"Updates found.\n" + "\n" +
				"Downloading " + (total/1048576.0).ToString("F1") + "MB/" +
				(totalSize/1048576.0).ToString("F1") + "MB (" + (total*100/totalSize).ToString() + "%)";
				break;
			}
			case DownloadStage.DownloadError: {
				progress.text = "Checking for updates...\n" +
				"Updates found.\n" + "\n" +
				"Downloading " + (total/1048576.0).ToString("F1") + "MB/" +
				(totalSize/1048576.0).ToString("F1") + "MB (" + (total*100/totalSize).ToString() + "%)\n" + "\n" +
				"[ffdaa9]" + "Error: " + error;
				repair.gameObject.SetActive(true);
				break;
			}
			case DownloadStage.Unlocking: {
				progress.text = "Checking for updates...\n" +
				"Updates found.\n" + "\n" +
				"Decrypting " + (total/1048576.0).ToString("F1") + "MB/" +
				(unlockSize/1048576.0).ToString("F1") + "MB (" + (total*100/unlockSize).ToString() + "%)";
				break;
			}
			case DownloadStage.UnlockError: {
				progress.text = "Checking for updates...\n" +
				"Updates found.\n" + "\n" +
				"Decrypting " + (total/1048576.0).ToString("F1") + "MB/" +
				(unlockSize/1048576.0).ToString("F1") + "MB (" + (total*100/unlockSize).ToString() + "%)\n" + "\n" +
				"[ffdaa9]" + "Error: " + error;
				repair.gameObject.SetActive(true);
				break;
			}
			case DownloadStage.Preloaded: {
				progress.text = "Checking for updates...\n" +
				"Updates found.\n" + "\n" +
				"Downloading " + (total/1048576.0).ToString("F1") + "MB/" +
				(totalSize/1048576.0).ToString("F1") + "MB (" + (total*100/totalSize).ToString() + "%)\n" + "\n" +
				"Preload complete.\n" +
				"Waiting for release...";
				repair.gameObject.SetActive(true);
				break;
			}
			case DownloadStage.Complete: {
				progress.text = "Checking for updates...\n" +
				"Updates found.\n" + "\n" +
				"Downloading " + (total/1048576.0).ToString("F1") + "MB/" +
				(totalSize/1048576.0).ToString("F1") + "MB (" + (total*100/totalSize).ToString() + "%)\n" + "\n" +
				"Download complete.\n" +
				"Ready to play.";
				repair.gameObject.SetActive(true);
				break;
			}
			case DownloadStage.Unlocked: {
				progress.text = "Checking for updates...\n" +
				"Updates found.\n" + "\n" +
				"Decrypting " + (total/1048576.0).ToString("F1") + "MB/" +
				(unlockSize/1048576.0).ToString("F1") + "MB (" + (total*100/unlockSize).ToString() + "%)\n" + "\n" +
				"Decryption complete.\n" +
				"Ready to play.";
				repair.gameObject.SetActive(true);
				break;
			}
			default: {
				progress.text = "Internal error.";
				repair.gameObject.SetActive(true);
				break;
			}
		}

		// Each poll replaces request; if the reply says released while a preload stage still
		// holds, a normal check runs again to download or decrypt the released files.
		if(stage == DownloadStage.Preloaded || stage == DownloadStage.UpToDatePreload) {
			preloadCheckTimer -= Time.deltaTime;
			if (preloadCheckTimer < 0.0f) {
				try {
					preloadCheckTimer = 30.0f;
					request = new LoginServerRequest(manifestPath, username, session, delegate(SimpleJSON.JSONNode response) {
						request = null;
						try {
							if(response["released"].AsBool) {
								if (stage == DownloadStage.Preloaded || stage == DownloadStage.UpToDatePreload) {
									CheckForUpdates(false);
								}
							}
						} catch (Exception e) {
							Debug.Log(e.ToString());
						}
					});
				} catch (Exception e) {
					Debug.Log(e.ToString());
				}
			}
		}
	}

	/// <summary>
	/// Hides the repair link and runs the check in repair mode, which rebuilds the manifest from
	/// file hashes.
	/// </summary>
	public void OnRepair () {
		repair.gameObject.SetActive (false);
		CheckForUpdates(true);
	}
}
