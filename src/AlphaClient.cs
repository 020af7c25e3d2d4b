/*
 * Wraps the game's backend HTTP calls as Unity coroutines built on WWW, covering the
 * challenge-and-response competitive mode, nicknames, leaderboards, rewards, gift codes, server
 * time, email, payment status and photo uploads. A typical method builds a URL from RootURL and
 * may serialize a private JSON struct with LitJson. It then yields the WWW until it finishes,
 * converts the reply into a public result type and passes it to a caller-supplied callback. Most
 * POSTs append a signature computed from the static s_sigKey, which the constructor derives once,
 * so an AlphaClient must be constructed before any signed request runs. Challenge instances carry
 * a CompetitiveResponseList that PopulateResponseList fills and that
 * RequestMoreCompetitiveChallengeResponses pages through using its running count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CodeStage.AntiCheat.ObscuredTypes;
using LitJson;
using VeldeNia.Common;
using UnityEngine;

public class AlphaClient
{
	/// <summary>
	/// Derives the shared signing key the first time any instance is built, and later instances
	/// reuse the static value. Every UTF-8 byte is XORed with 24, the byte order is reversed, and
	/// the fourth byte is overwritten with 100, so the source string needs at least four bytes or
	/// index 3 throws. The bytes are decoded back to a string that only GetMessageSignatureSuffix
	/// reads.
	/// </summary>
	public AlphaClient()
	{
		if (AlphaClient.s_sigKey == null)
		{
			byte[] array = Encoding.UTF8.GetBytes("SIG_KEY_PLACEHOLDER");
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = (byte)(array[i] ^ 24);
			}
			Array.Reverse(array);
			array[3] = 100;
			AlphaClient.s_sigKey = Encoding.UTF8.GetString(array);
		}
	}

	/// <summary>
	/// Read through RootURL, which converts it to a plain string on each access; every endpoint
	/// path is appended to it.
	/// </summary>
	private static readonly ObscuredString s_remoteRootURL = "https://gamebackend.example/ab-server";

	/// <summary>
	/// One dictionary shared by every JSON POST in this class, so mutating it would change the
	/// headers of all of them.
	/// </summary>
	private static readonly Dictionary<string, string> s_jsonHeaders = new Dictionary<string, string> { { "CONTENT-TYPE", "application/json" } };

	/// <summary>
	/// Used only by RequestServerUTCTime, alongside a caller-supplied query value, so that the time
	/// request is not answered from a cache.
	/// </summary>
	private static readonly Dictionary<string, string> s_cachebustingHeader = new Dictionary<string, string> { { "Cache-Control", "no-cache" } };

	/// <summary>
	/// Like the other one-line wrappers, this returns the private iterator unstarted. Nothing is
	/// sent until the caller enumerates it, for example with StartCoroutine.
	/// </summary>
	public IEnumerator RequestCompetitiveModeData(Action<CompetitiveModeData> competDataFound)
	{
		return this.GetCompetitiveModeData(competDataFound);
	}

	public IEnumerator RequestCompetitiveChallengeDetails(string challengeID, Action<CompetitiveChallengeInstance> instanceFound)
	{
		return this.GetCompetitiveInstance(challengeID, instanceFound);
	}

	/// <summary>
	/// The URL ends with the running TotalResponseCount, which counts every raw entry received so
	/// far, including ones PopulateResponseList skipped. currentInstance.ResponseList must be
	/// non-null; instances produced by GetCompetitiveInstance always have it set. On error the
	/// callback gets null and the instance is left as it was.
	/// </summary>
	public IEnumerator RequestMoreCompetitiveChallengeResponses(CompetitiveChallengeInstance currentInstance, Action<CompetitiveChallengeInstance> responsesCallback)
	{
		string url = this.RootURL + "/challenge/responses/" + currentInstance.ID + "/" + currentInstance.ResponseList.TotalResponseCount;
		WWW responseFetcher = new WWW(url);
		yield return responseFetcher;
		bool isError = !string.IsNullOrEmpty(responseFetcher.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error fetching verses responses", responseFetcher.error + "\n" + responseFetcher.text);
			responsesCallback(null);
			yield break;
		}
		// The reply is a bare JSON array. PopulateResponseList appends to the existing list rather
		// than replacing it, and the same instance is passed back.
		AlphaClient.CompetitiveResponseJSON[] rawResponses = JsonMapper.ToObject<AlphaClient.CompetitiveResponseJSON[]>(responseFetcher.text);
		this.PopulateResponseList(rawResponses, currentInstance);
		responsesCallback(currentInstance);
		yield break;
	}

	public IEnumerator RecordNewCompetitiveChallengeInstance(int score, string eventID, int seed, Action<string> challengePosted)
	{
		return this.PostChallengeInstance(score, eventID, seed, challengePosted);
	}

	public IEnumerator UpdateCompetitiveChallengeInstance(string challengeID, string madlib, string madlibClass, string bearSkin)
	{
		return this.PostChallengeInstanceUpdate(challengeID, madlib, madlibClass, bearSkin);
	}

	/// <summary>
	/// The signature is computed over exactly the string that is then sent as the body, so both
	/// must come from the one serialization. No callback is taken, and failures are only logged.
	/// </summary>
	public IEnumerator UpdateCompetitiveChallengeLink(string challengeID, string shareLink)
	{
		AlphaClient.ChallengeUpdateLinkJSON updateRequestParams = new AlphaClient.ChallengeUpdateLinkJSON
		{
			challenge_id = challengeID,
			link = shareLink
		};
		string updateRequestJSON = JsonMapper.ToJson(updateRequestParams);
		string url = this.RootURL + "/challenge/link" + this.GetMessageSignatureSuffix(updateRequestJSON);
		WWW updateRequest = new WWW(url, Encoding.UTF8.GetBytes(updateRequestJSON), AlphaClient.s_jsonHeaders);
		yield return updateRequest;
		bool isError = !string.IsNullOrEmpty(updateRequest.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error setting verses challenge link", updateRequest.error + "\n" + updateRequest.text);
		}
		yield break;
	}

	/// <summary>
	/// The responder is always the current user from AlphaGame.Instance.Info.
	/// </summary>
	public IEnumerator RecordCompetitiveResponse(string challengeID, int score)
	{
		return this.PostCompetitiveResponse(challengeID, score, AlphaGame.Instance.Info.UserID);
	}

	/// <summary>
	/// Signed like the other updates; no callback, and errors are only logged.
	/// </summary>
	public IEnumerator UpdateCompetitiveResponse(string challengeID, string madlib, string bearSkin)
	{
		AlphaClient.CompetitiveResponseUpdateJSON data = new AlphaClient.CompetitiveResponseUpdateJSON
		{
			responding_player_id = AlphaGame.Instance.Info.UserID,
			challenge_id = challengeID,
			madlib = madlib,
			bear_skin = bearSkin
		};
		string dataJSON = JsonMapper.ToJson(data);
		string url = this.RootURL + "/challenge/response/update" + this.GetMessageSignatureSuffix(dataJSON);
		WWW postRequest = new WWW(url, Encoding.UTF8.GetBytes(dataJSON), AlphaClient.s_jsonHeaders);
		yield return postRequest;
		bool isError = !string.IsNullOrEmpty(postRequest.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error posting verses response update", postRequest.error + "\n" + postRequest.text);
		}
		yield break;
	}

	/// <summary>
	/// The nickname is sent for the current user ID, and the reply body is classified by plain text
	/// matching rather than parsed as JSON.
	/// </summary>
	public IEnumerator SetPlayerNickname(string playerNick, Action<PlayerNickStatus> callback)
	{
		AlphaClient.PlayerPostJSON playerParams = new AlphaClient.PlayerPostJSON
		{
			player_id = AlphaGame.Instance.Info.UserID,
			nick = playerNick
		};
		string playerJSON = JsonMapper.ToJson(playerParams);
		string url = this.RootURL + "/player" + this.GetMessageSignatureSuffix(playerJSON);
		WWW newPlayerRequest = new WWW(url, Encoding.UTF8.GetBytes(playerJSON), AlphaClient.s_jsonHeaders);
		yield return newPlayerRequest;
		bool isError = !string.IsNullOrEmpty(newPlayerRequest.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error updating player nick", newPlayerRequest.error + "\n" + newPlayerRequest.text);
			callback(AlphaClient.PlayerNickStatus.ErrorUnknown);
		}
		else if (newPlayerRequest.text.StartsWith("nick already exists"))
		{
			if (newPlayerRequest.text.Contains("offensive"))
			{
				callback(AlphaClient.PlayerNickStatus.ErrorBannedName);
			}
			else
			{
				callback(AlphaClient.PlayerNickStatus.ErrorDuplicateNickname);
			}
		}
		else
		{
			callback(AlphaClient.PlayerNickStatus.OK);
		}
		yield break;
	}

	/// <summary>
	/// This POST is not signed. The output dictionary is cleared only after a successful reply, so
	/// on error it keeps its previous contents; completionCallback runs in both cases.
	/// </summary>
	public IEnumerator GetCompetitiveChallengeSummaries(IList<string> challengeIDs, IDictionary<string, AlphaClient.ChallengeSummary> summariesByIDOut, Action completionCallback)
	{
		string url = this.RootURL + "/challenges";
		AlphaClient.ChallengeSummaryPostJSON reqParamObj = new AlphaClient.ChallengeSummaryPostJSON
		{
			wrt_player_id = AlphaGame.Instance.Info.UserID,
			challenges = challengeIDs
		};
		string reqParams = JsonMapper.ToJson(reqParamObj);
		WWW summariesRequest = new WWW(url, Encoding.UTF8.GetBytes(reqParams), AlphaClient.s_jsonHeaders);
		yield return summariesRequest;
		bool isError = !string.IsNullOrEmpty(summariesRequest.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error fetching verses summaries", summariesRequest.error + "\n" + summariesRequest.text);
			completionCallback();
			yield break;
		}
		summariesByIDOut.Clear();
		// The reply is a JSON object keyed by challenge ID, and each key becomes the key in
		// summariesByIDOut.
		Dictionary<string, AlphaClient.ChallengeSummaryJSON> rawSummaries = JsonMapper.ToObject<Dictionary<string, AlphaClient.ChallengeSummaryJSON>>(summariesRequest.text);
		foreach (KeyValuePair<string, AlphaClient.ChallengeSummaryJSON> pair in rawSummaries)
		{
			string id = pair.Key;
			AlphaClient.ChallengeSummaryJSON rawSummary = pair.Value;
			DateTime endTimeUTC;
			try
			{
				endTimeUTC = DateTime.Parse(rawSummary.end_time, CultureInfo.InvariantCulture);
			}
			catch (Exception ex)
			{
				AlphaGame.Instance.Raygunner.LogError("error parsing verses end time", ex.ToString() + "\n" + rawSummary.end_time);
				// An unparsable end time falls back to two days before now, which places that
				// summary's end in the past.
				endTimeUTC = DateTime.UtcNow.AddDays(-2.0);
			}
			// wrt_player_score is a double truncated by the cast, so 12.9 becomes 12.
			// IsRewardAvailable is the inverse of the server's is_rewarded flag. The indexer
			// overwrites any entry already stored under the same ID.
			summariesByIDOut[id] = new AlphaClient.ChallengeSummary
			{
				OurScore = (int)rawSummary.wrt_player_score,
				OurRank = rawSummary.wrt_player_pos,
				ResponseCount = rawSummary.response_count,
				ChallengerID = rawSummary.challenging_player_id,
				ChallengerNick = rawSummary.challenging_player_nic,
				EndTimeUTC = endTimeUTC,
				IsRewardAvailable = !rawSummary.is_rewarded
			};
		}
		completionCallback();
		yield break;
	}

	/// <summary>
	/// Unsigned POST of the current player and challenge IDs; the reply lists top players plus the
	/// player's surrounding entries.
	/// </summary>
	public IEnumerator RequestCompetitiveLeaderboards(string challengeID, Action<CompetitiveLeaderboard> completionCallback)
	{
		string ourPlayerID = AlphaGame.Instance.Info.UserID;
		string reqParams = JsonMapper.ToJson(new AlphaClient.PlayerChallengeTuple
		{
			player_id = ourPlayerID,
			challenge_id = challengeID
		});
		string url = this.RootURL + "/challenge/leaderboard";
		WWW libRequest = new WWW(url, Encoding.UTF8.GetBytes(reqParams), AlphaClient.s_jsonHeaders);
		yield return libRequest;
		bool isError = !string.IsNullOrEmpty(libRequest.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error fetching verses leaderboards", libRequest.error + "\n" + libRequest.text);
			yield break;
		}
		AlphaClient.LeaderboardsResponseJSON libResponse = JsonMapper.ToObject<AlphaClient.LeaderboardsResponseJSON>(libRequest.text);
		// PlayerRank is one more than neighbours_start_rank, so a start rank of 4 gives PlayerRank
		// 5. A missing leaders array becomes an empty Leaders array rather than null, so the copy
		// loop runs zero times.
		AlphaClient.CompetitiveLeaderboard cleanResponse = new AlphaClient.CompetitiveLeaderboard
		{
			PlayerRank = libResponse.neighbours_start_rank + 1,
			NeighbourStartRank = libResponse.neighbours_start_rank,
			BoardSize = libResponse.board_size,
			Leaders = new AlphaClient.CompetitiveLeaderboardEntry[(libResponse.leaders == null) ? 0 : libResponse.leaders.Length]
		};
		int leaderIndex = 0;
		while (leaderIndex < cleanResponse.Leaders.Length)
		{
			AlphaClient.LeaderboardEntryResponseJSON responseEntry = libResponse.leaders[leaderIndex];
			cleanResponse.Leaders[leaderIndex] = responseEntry.MakePublicEntry();
			leaderIndex++;
		}
		// Same null-to-empty rule for neighbours; MakePublicEntry truncates each double score to
		// int.
		cleanResponse.PlayerNeighbours = new AlphaClient.CompetitiveLeaderboardEntry[(libResponse.neighbours == null) ? 0 : libResponse.neighbours.Length];
		int neighIndex = 0;
		while (neighIndex < cleanResponse.PlayerNeighbours.Length)
		{
			AlphaClient.LeaderboardEntryResponseJSON responseEntry = libResponse.neighbours[neighIndex];
			cleanResponse.PlayerNeighbours[neighIndex] = responseEntry.MakePublicEntry();
			neighIndex++;
		}
		completionCallback(cleanResponse);
		yield break;
	}

	/// <summary>
	/// Signed. Success means only that WWW reported no error; the reply body is never read.
	/// </summary>
	public IEnumerator TryClaimCompetitiveReward(string challengeID, Action<bool> claimCallback)
	{
		string ourPlayerID = AlphaGame.Instance.Info.UserID;
		string reqParams = JsonMapper.ToJson(new AlphaClient.PlayerChallengeTuple
		{
			player_id = ourPlayerID,
			challenge_id = challengeID
		});
		string url = this.RootURL + "/challenge/claim_rewards" + this.GetMessageSignatureSuffix(reqParams);
		WWW claimRequest = new WWW(url, Encoding.UTF8.GetBytes(reqParams), AlphaClient.s_jsonHeaders);
		yield return claimRequest;
		bool isSuccessful = string.IsNullOrEmpty(claimRequest.error);
		Debug.Log("success: " + isSuccessful + " " + claimRequest.error);
		claimCallback(isSuccessful);
		yield break;
	}

	/// <summary>
	/// The callback receives the same challenge object it was given, along with the server's
	/// success flag and reason. On a transport error it gets false and the fixed reason "unknown
	/// error".
	/// </summary>
	public IEnumerator CanPlayChallenge(AlphaClient.CompetitiveChallengeInstance challenge, Action<AlphaClient.CompetitiveChallengeInstance, bool, string> isPlayableCallback)
	{
		string url = this.RootURL + "/challenge/playable/" + challenge.ID + "/" + AlphaGame.Instance.Info.UserID;
		WWW request = new WWW(url);
		yield return request;
		bool isSuccessful = string.IsNullOrEmpty(request.error);
		if (isSuccessful)
		{
			AlphaClient.BooleanRequest response = JsonMapper.ToObject<AlphaClient.BooleanRequest>(request.text);
			isPlayableCallback(challenge, response.success, response.reason);
		}
		else
		{
			Debug.LogError("error getting verse CanPlay response\n" + request.error + "\n" + request.text);
			isPlayableCallback(challenge, false, "unknown error");
		}
		yield break;
	}

	/// <summary>
	/// The callback receives the challenge ID from the reply, or null when the request fails.
	/// </summary>
	public IEnumerator FindRandomCompetitiveChallenge(Action<string> challengeFoundCallback)
	{
		string url = this.RootURL + "/challenge/random/" + AlphaGame.Instance.Info.UserID;
		WWW finder = new WWW(url);
		yield return finder;
		bool isSuccessful = string.IsNullOrEmpty(finder.error);
		if (isSuccessful)
		{
			AlphaClient.ChallengeRequest result = JsonMapper.ToObject<AlphaClient.ChallengeRequest>(finder.text);
			challengeFoundCallback(result.challenge_id);
		}
		else
		{
			Debug.LogWarning("could not find random competitive challenge\n" + finder.error + "\n" + finder.text);
			challengeFoundCallback(null);
		}
		yield break;
	}

	/// <summary>
	/// The server's string arrays are handed over as IList&lt;string&gt;; both arguments are null
	/// on failure.
	/// </summary>
	public IEnumerator RequestCompetitiveRecentMatches(AlphaClient.RecentMatchesHandler recentMatchesCallback)
	{
		string url = this.RootURL + "/challenge/history/" + AlphaGame.Instance.Info.UserID;
		WWW historyRequest = new WWW(url);
		yield return historyRequest;
		bool isSuccessful = string.IsNullOrEmpty(historyRequest.error);
		if (isSuccessful)
		{
			AlphaClient.ChallengeHistoryResponse result = JsonMapper.ToObject<AlphaClient.ChallengeHistoryResponse>(historyRequest.text);
			recentMatchesCallback(result.challenges, result.responses);
		}
		else
		{
			Debug.LogWarning("could not find challenge history\n" + historyRequest.error + "\n" + historyRequest.text);
			recentMatchesCallback(null, null);
		}
		yield break;
	}

	/// <summary>
	/// The body is built by string concatenation instead of LitJson, and the signature covers that
	/// exact string. On success the raw response text goes to the callback. On failure a fixed
	/// message is passed instead and the server's text is dropped.
	/// </summary>
	public IEnumerator RequestRedeemCode(string code, AlphaClient.GiftHandler giftCallback)
	{
		string reqParams = "{ \"code\": \"" + code + "\", \"player_id\": \"" + AlphaGame.Instance.Info.UserID + "\" }";
		string url = this.RootURL + "/gifting/claim" + this.GetMessageSignatureSuffix(reqParams);
		WWW claimRequest = new WWW(url, Encoding.UTF8.GetBytes(reqParams), AlphaClient.s_jsonHeaders);
		yield return claimRequest;
		bool isSuccessful = string.IsNullOrEmpty(claimRequest.error);
		if (isSuccessful)
		{
			giftCallback(true, claimRequest.text);
		}
		else
		{
			giftCallback(false, "An unknown error occurred. Try again soon.");
		}
		yield break;
	}

	/// <summary>
	/// randomSufix is sent as the "rosie" query value together with the no-cache header. The "time"
	/// entry is parsed with DateTime.Parse without a culture argument, so it uses the current
	/// culture, unlike the other end-time parses here. DateTime.MinValue signals failure to the
	/// callback.
	/// </summary>
	public IEnumerator RequestServerUTCTime(string randomSufix, Action<DateTime> utcTimeCallback)
	{
		string url = this.RootURL + "/time?rosie=" + randomSufix;
		WWW timeRequest = new WWW(url, null, AlphaClient.s_cachebustingHeader);
		yield return timeRequest;
		bool isOk = string.IsNullOrEmpty(timeRequest.error);
		if (isOk)
		{
			DateTime time = DateTime.Parse(timeRequest.JSON2Dic()["time"]);
			utcTimeCallback(time);
		}
		else
		{
			Debug.LogWarning(timeRequest.error);
			Debug.LogWarning(timeRequest.text);
			utcTimeCallback(DateTime.MinValue);
		}
		yield break;
	}

	/// <summary>
	/// Unsigned POST of a two-key JSON object. resultCB is optional and receives true only when WWW
	/// reported no error.
	/// </summary>
	public IEnumerator SendUpsellEmail(string mailTO, string progress, Action<bool> resultCB)
	{
		Dictionary<string, string> data = new Dictionary<string, string>
		{
			{
				"to",
				mailTO
			},
			{
				"progress",
				progress
			}
		};
		string dataJSON = JsonMapper.ToJson(data);
		string url = this.RootURL + "/upsell";
		WWW emailRequest = new WWW(url, Encoding.UTF8.GetBytes(dataJSON), AlphaClient.s_jsonHeaders);
		yield return emailRequest;
		bool isOk = string.IsNullOrEmpty(emailRequest.error);
		if (!isOk)
		{
			Debug.LogWarning(emailRequest.error);
			Debug.LogWarning(emailRequest.text);
		}
		if (resultCB != null)
		{
			resultCB(isOk);
		}
		yield break;
	}

	/// <summary>
	/// bool.ToString formats isTest as "True" or "False". The response text goes to resultCB even
	/// after an error, so the caller sees whatever body came back.
	/// </summary>
	public IEnumerator GetFacebookPaymentStatus(string paymentId, bool isTest, Action<string> resultCB)
	{
		string url = string.Format("{0}/facebook_iap/payment_status?payment_id={1}&is_test={2}", this.RootURL, paymentId, isTest.ToString());
		WWW request = new WWW(url);
		yield return request;
		bool isOk = string.IsNullOrEmpty(request.error);
		if (!isOk)
		{
			Debug.LogWarning(request.error);
			Debug.LogWarning(request.text);
		}
		if (resultCB != null)
		{
			resultCB(request.text);
		}
		yield break;
	}

	/// <summary>
	/// On platforms without support the callback gets null at once and nothing is uploaded. Images
	/// whose width-to-height ratio is at least 1.91 are sent unchanged. Because polaroid is
	/// reassigned to new textures, the caller's texture is never written to.
	/// </summary>
	public IEnumerator UploadPolaroid(Texture2D polaroid, Action<string> urlCallback)
	{
		if (!PlatformSpecifics.SupportsS3Polaroids())
		{
			urlCallback(null);
			yield break;
		}
		// The ratio is width over height. Example: 1800x1000 gives 1.8, and 1.8/1.91 ≈ 0.94 >
		// 0.85, so the image is cropped to height floor(1800/1.91) = 942. 1000x1000 gives 1.0 and
		// 0.52, so it is padded to width floor(1000*1.91) = 1910.
		float originalPolaroidRatio = (float)polaroid.width / (float)polaroid.height;
		bool isTooTall = originalPolaroidRatio < 1.91f;
		if (isTooTall)
		{
			bool isAlmostShortEnough = originalPolaroidRatio / 1.91f > 0.85f;
			if (isAlmostShortEnough)
			{
				int targetHeight = Mathf.FloorToInt((float)polaroid.width / 1.91f);
				// Texture rows start at the bottom in Unity, so this keeps the bottom rows and
				// drops the top. The crop branch is only reached when width is between about 1.62
				// and 1.91 times the height, so targetHeight (width / 1.91) always fits.
				Color[] bottomPixels = polaroid.GetPixels(0, 0, polaroid.width, targetHeight);
				polaroid = new Texture2D(polaroid.width, targetHeight);
				polaroid.SetPixels(bottomPixels);
				polaroid.Apply();
			}
			else
			{
				// Example: a 1000x1000 image gives targetWidth 1910 and padWidth ceil(910/2) =
				// 455. Columns 0 to 454 and 1455 to 1909 get sideColor, and the source lands at
				// 455 to 1454. When the difference is odd, the right pad overlaps the last source
				// column, and SetPixels runs afterwards so the source pixel wins.
				int targetWidth = Mathf.FloorToInt((float)polaroid.height * 1.91f);
				int oldWidth = polaroid.width;
				Color[] sourcePixels = polaroid.GetPixels();
				// Row height - 1 is the top row in Unity, so the padding colour is sampled from
				// the middle of the top edge.
				Color sideColor = polaroid.GetPixel(polaroid.width / 2, polaroid.height - 1);
				polaroid = new Texture2D(targetWidth, polaroid.height);
				int padWidth = Mathf.CeilToInt((float)(targetWidth - oldWidth) / 2f);
				for (int padX = 0; padX < padWidth; padX++)
				{
					for (int padY = 0; padY < polaroid.height; padY++)
					{
						polaroid.SetPixel(padX, padY, sideColor);
						polaroid.SetPixel(polaroid.width - padX - 1, padY, sideColor);
					}
				}
				polaroid.SetPixels(padWidth, 0, oldWidth, polaroid.height, sourcePixels);
			}
		}
		byte[] encodedPolaroid = polaroid.EncodeToJPG();
		// The signed message here is the user ID rather than the body, which is multipart form
		// data.
		string sig = this.GetMessageSignatureSuffix(AlphaGame.Instance.Info.UserID);
		string url = this.RootURL + "/polaroids/upload" + sig;
		WWWForm uploadData = new WWWForm();
		uploadData.AddBinaryData("polaroid", encodedPolaroid);
		uploadData.AddField("ext", "jpg");
		uploadData.AddField("user", AlphaGame.Instance.Info.UserID);
		WWW uploader = new WWW(url, uploadData);
		yield return uploader;
		if (string.IsNullOrEmpty(uploader.error))
		{
			// The response body is passed on as-is.
			urlCallback(uploader.text);
		}
		else
		{
			Debug.LogWarning("polaroid upload failed:" + uploader.error);
			urlCallback(null);
		}
		yield break;
	}

	/// <summary>
	/// Hard-coded; no other server is selected anywhere in this class.
	/// </summary>
	public bool IsUsingDebugServer
	{
		get
		{
			return false;
		}
	}

	private string RootURL
	{
		get
		{
			return AlphaClient.s_remoteRootURL;
		}
	}

	/// <summary>
	/// Signed POST of responder, score and challenge; no callback, and failures are only logged.
	/// </summary>
	private IEnumerator PostCompetitiveResponse(string challengeID, int score, string responderID)
	{
		AlphaClient.CompetitiveResponsePostJSON data = new AlphaClient.CompetitiveResponsePostJSON
		{
			responding_player_id = responderID,
			score = score,
			challenge_id = challengeID
		};
		string dataJSON = JsonMapper.ToJson(data);
		string url = this.RootURL + "/challenge/response" + this.GetMessageSignatureSuffix(dataJSON);
		WWW postRequest = new WWW(url, Encoding.UTF8.GetBytes(dataJSON), AlphaClient.s_jsonHeaders);
		yield return postRequest;
		bool isError = !string.IsNullOrEmpty(postRequest.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error posting verses response", postRequest.error + "\n" + postRequest.text);
		}
		yield break;
	}

	private IEnumerator GetCompetitiveInstance(string challengeID, Action<AlphaClient.CompetitiveChallengeInstance> instanceFound)
	{
		string url = this.RootURL + "/challenge/" + challengeID;
		WWW challengeRequest = new WWW(url);
		yield return challengeRequest;
		if (!string.IsNullOrEmpty(challengeRequest.error))
		{
			AlphaGame.Instance.Raygunner.LogError("error fetching verses challenge instance", challengeRequest.error + "\n" + challengeRequest.text);
			instanceFound(null);
			yield break;
		}
		AlphaClient.CompetitiveChallengeInstanceJSON challengeData = JsonMapper.ToObject<AlphaClient.CompetitiveChallengeInstanceJSON>(challengeRequest.text);
		// is_rewarded arrives as a string: null, empty or "0" gives false, and any other value,
		// for example "1", gives true.
		bool isRewarded = !string.IsNullOrEmpty(challengeData.is_rewarded) && challengeData.is_rewarded != "0";
		AlphaClient.CompetitiveChallengeInstance instance = new AlphaClient.CompetitiveChallengeInstance
		{
			ID = challengeID,
			EventID = challengeData.event_id,
			ChallengerMadlib = challengeData.madlib,
			ChallengerBearSkin = challengeData.bear_skin,
			MadlibClass = challengeData.madlib_class,
			ChallengerID = challengeData.player_id,
			IsRewarded = isRewarded,
			ChallengeResponseCount = challengeData.challenge_response_count - 1,
			ChallengerNick = challengeData.player_nick,
			ChallengerRank = challengeData.player_rank,
			ShareLink = challengeData.link
		};
		// Score and seed arrive as strings. If either fails to parse, the whole instance is
		// discarded and the callback gets null.
		if (!int.TryParse(challengeData.score, out instance.Score))
		{
			AlphaGame.Instance.Raygunner.LogError("error parsing score in verses challenge instance", challengeData.score + " : " + challengeID);
			instanceFound(null);
			yield break;
		}
		if (!int.TryParse(challengeData.seed, out instance.Seed))
		{
			AlphaGame.Instance.Raygunner.LogError("error parsing seed in verses challenge instance", challengeData.seed + " : " + challengeID);
			instanceFound(null);
			yield break;
		}
		try
		{
			instance.EndTimeUTC = DateTime.Parse(challengeData.end_time, CultureInfo.InvariantCulture);
		}
		catch (Exception ex)
		{
			AlphaGame.Instance.Raygunner.LogError("error parsing verses instance end time", ex.ToString() + "\n" + challengeData.end_time);
			// Unlike the summaries, an unparsable end time here falls back to one day after now.
			instance.EndTimeUTC = DateTime.UtcNow.AddDays(1.0);
		}
		// This fills ResponseList before the instance is handed out, which is what
		// RequestMoreCompetitiveChallengeResponses later relies on.
		this.PopulateResponseList(challengeData.responses, instance);
		instanceFound(instance);
		yield break;
	}

	/// <summary>
	/// The first pass only checks whether any entry comes from ChallengerID, to size a new list's
	/// capacity; an existing list keeps its own. TotalResponseCount grows by every raw entry, while
	/// Responses gets only entries from other players whose score parses. Example: a page of 10
	/// with one challenger entry and one unparsable score adds 10 to TotalResponseCount and 8 to
	/// Responses.
	/// </summary>
	private void PopulateResponseList(IList<AlphaClient.CompetitiveResponseJSON> rawResponses, AlphaClient.CompetitiveChallengeInstance destination)
	{
		int count = rawResponses.Count;
		bool ourResponseWasFound = false;
		for (int i = 0; i < count; i++)
		{
			AlphaClient.CompetitiveResponseJSON rawResponse = rawResponses[i];
			string id = rawResponse.responding_player_id;
			if (id == destination.ChallengerID)
			{
				ourResponseWasFound = true;
				break;
			}
		}
		int foreignResponseCountThisPage = (!ourResponseWasFound) ? count : (count - 1);
		if (destination.ResponseList == null)
		{
			destination.ResponseList = new AlphaClient.CompetitiveResponseList
			{
				Responses = new List<AlphaClient.CompetitiveResponse>(foreignResponseCountThisPage)
			};
		}
		destination.ResponseList.TotalResponseCount += rawResponses.Count;
		for (int j = 0; j < count; j++)
		{
			AlphaClient.CompetitiveResponseJSON rawResponse = rawResponses[j];
			bool isPlayerResponse = rawResponse.responding_player_id == destination.ChallengerID;
			if (!isPlayerResponse)
			{
				AlphaClient.CompetitiveResponse response = new AlphaClient.CompetitiveResponse
				{
					RespondingPlayerID = rawResponse.responding_player_id,
					RespondingPlayerNickname = rawResponse.nick,
					Madlib = rawResponse.madlib,
					BearSkin = rawResponse.bear_skin
				};
				if (!int.TryParse(rawResponse.score, out response.Score))
				{
					string msg = string.Format("challenge {0} with response from player {1} of {2}", destination.ID, response.RespondingPlayerNickname, rawResponse.score);
					AlphaGame.Instance.Raygunner.LogError("error parsing score in verses challenge response", msg);
				}
				else
				{
					destination.ResponseList.Responses.Add(response);
				}
			}
		}
	}

	/// <summary>
	/// When the server reports no active challenge, ChallengeID stays null and EndTimeUTC keeps its
	/// default. An active challenge with an unparsable end time falls back to one day after now.
	/// Transport errors give the callback null, not Inactive.
	/// </summary>
	private IEnumerator GetCompetitiveModeData(Action<AlphaClient.CompetitiveModeData> competDataFound)
	{
		string url = this.RootURL + "/challenge/active_for_player/" + AlphaGame.Instance.Info.UserID;
		WWW challengeRequest = new WWW(url);
		yield return challengeRequest;
		if (!string.IsNullOrEmpty(challengeRequest.error))
		{
			AlphaGame.Instance.Raygunner.LogError("error fetching player verses state", challengeRequest.error + "\n" + challengeRequest.text);
			competDataFound(null);
			yield break;
		}
		AlphaClient.ActiveForPlayerJSON response = JsonMapper.ToObject<AlphaClient.ActiveForPlayerJSON>(challengeRequest.text);
		AlphaClient.CompetitiveModeData data = new AlphaClient.CompetitiveModeData
		{
			ChallengeID = (response.active ? response.challenge_id : null),
			IsRewardAvailable = response.is_reward_available
		};
		if (response.active)
		{
			try
			{
				data.EndTimeUTC = DateTime.Parse(response.end_time, CultureInfo.InvariantCulture);
			}
			catch (Exception ex)
			{
				AlphaGame.Instance.Raygunner.LogError("error parsing verses end time", ex.ToString() + "\n" + response.end_time);
				data.EndTimeUTC = DateTime.UtcNow.AddDays(1.0);
			}
		}
		competDataFound(data);
		yield break;
	}

	/// <summary>
	/// Logs the URL and body, signs the body, and passes the new challenge ID from the reply to the
	/// callback, or null on error.
	/// </summary>
	private IEnumerator PostChallengeInstance(int score, string eventID, int seed, Action<string> challengePosted)
	{
		AlphaClient.ChallengeInstanceRequestJSON paramObj = new AlphaClient.ChallengeInstanceRequestJSON
		{
			player_id = AlphaGame.Instance.Info.UserID,
			score = score,
			event_id = eventID,
			seed = seed
		};
		string paramJson = JsonMapper.ToJson(paramObj);
		string url = this.RootURL + "/challenge" + this.GetMessageSignatureSuffix(paramJson);
		Debug.Log("url:" + url);
		Debug.Log("content:" + paramJson);
		WWW putRequest = new WWW(url, Encoding.UTF8.GetBytes(paramJson), AlphaClient.s_jsonHeaders);
		yield return putRequest;
		if (string.IsNullOrEmpty(putRequest.error))
		{
			AlphaClient.NewChallengeJSON newChallenge = JsonMapper.ToObject<AlphaClient.NewChallengeJSON>(putRequest.text);
			challengePosted(newChallenge.challenge_id);
		}
		else
		{
			AlphaGame.Instance.Raygunner.LogError("error registering verses challenge", putRequest.error + "\n" + putRequest.text);
			challengePosted(null);
		}
		yield break;
	}

	/// <summary>
	/// Signed update of the challenger's madlib, class and skin; no callback.
	/// </summary>
	private IEnumerator PostChallengeInstanceUpdate(string challengeID, string madlib, string madlibClass, string bearSkin)
	{
		AlphaClient.ChallengeUpdateRequestJSON updateRequestParams = new AlphaClient.ChallengeUpdateRequestJSON
		{
			challenge_id = challengeID,
			madlib = madlib,
			madlib_class = madlibClass,
			bear_skin = bearSkin
		};
		string updateRequestJSON = JsonMapper.ToJson(updateRequestParams);
		string url = this.RootURL + "/challenge/update" + this.GetMessageSignatureSuffix(updateRequestJSON);
		WWW updateRequest = new WWW(url, Encoding.UTF8.GetBytes(updateRequestJSON), AlphaClient.s_jsonHeaders);
		yield return updateRequest;
		bool isError = !string.IsNullOrEmpty(updateRequest.error);
		if (isError)
		{
			AlphaGame.Instance.Raygunner.LogError("error updating verses challenge", updateRequest.error + "\n" + updateRequest.text);
		}
		yield break;
	}

	/// <summary>
	/// The result starts with "?", so it is appended directly to a path, and signed URLs here carry
	/// no other query values. s_sigKey must already be set by the constructor.
	/// </summary>
	private string GetMessageSignatureSuffix(string message)
	{
		string signature = Utils.ComputeHashSignature(AlphaClient.s_sigKey, message);
		return "?sig=" + signature;
	}

	/// <summary>
	/// Null until the first AlphaClient is constructed.
	/// </summary>
	private static string s_sigKey;

	/// <summary>
	/// For these private JSON types, LitJson uses the public field names as JSON keys, so renaming
	/// a field changes what is sent or read.
	/// </summary>
	private struct ChallengeUpdateRequestJSON
	{
		public string challenge_id;

		public string madlib;

		public string madlib_class;

		public string bear_skin;
	}

	private struct ChallengeUpdateLinkJSON
	{
		public string challenge_id;

		public string link;
	}

	private struct CompetitiveResponseUpdateJSON
	{
		public string challenge_id;

		public string responding_player_id;

		public string madlib;

		public string bear_skin;
	}

	/// <summary>
	/// Reply shape of the playable check: a flag plus the server's reason text.
	/// </summary>
	private struct BooleanRequest
	{
		public bool success;

		public string reason;
	}

	private struct ChallengeRequest
	{
		public string challenge_id;
	}

	private struct ChallengeHistoryResponse
	{
		public string[] challenges;

		public string[] responses;
	}

	/// <summary>
	/// One other player's response; Score is already parsed from the server's string.
	/// </summary>
	public class CompetitiveResponse
	{
		public string RespondingPlayerID;

		public string RespondingPlayerNickname;

		public int Score;

		public string Madlib;

		public string BearSkin;
	}

	/// <summary>
	/// Built by GetCompetitiveInstance. ResponseList excludes the challenger's own entry, and
	/// ChallengeResponseCount is the server count minus one.
	/// </summary>
	public class CompetitiveChallengeInstance
	{
		public bool IsRewarded;

		public string ID;

		public string EventID;

		public int Score;

		public int Seed;

		public string ChallengerMadlib;

		public string MadlibClass;

		public string ChallengerBearSkin;

		public string ChallengerNick;

		public string ChallengerID;

		public int ChallengerRank;

		public DateTime EndTimeUTC;

		public AlphaClient.CompetitiveResponseList ResponseList;

		public int ChallengeResponseCount;

		public string ShareLink;
	}

	/// <summary>
	/// Length counts only the responses kept, while TotalResponseCount counts every raw entry
	/// received, so the two can differ.
	/// </summary>
	public class CompetitiveResponseList
	{
		public int Length
		{
			get
			{
				return this.Responses.Count;
			}
		}

		public List<AlphaClient.CompetitiveResponse> Responses;

		public int TotalResponseCount;
	}

	/// <summary>
	/// IsActive only tests for a non-null ChallengeID, so the "TBD" placeholder also counts as
	/// active; ToString then gives "TBD a:True". Inactive is a shared instance with a null ID.
	/// </summary>
	public class CompetitiveModeData
	{
		public static readonly AlphaClient.CompetitiveModeData Inactive = new AlphaClient.CompetitiveModeData
		{
			ChallengeID = null
		};

		public static readonly string PlaceholderID = "TBD";

		public bool IsActive
		{
			get
			{
				return this.ChallengeID != null;
			}
		}

		public bool IsPlaceholder
		{
			get
			{
				return this.ChallengeID == AlphaClient.CompetitiveModeData.PlaceholderID;
			}
		}

		public override string ToString()
		{
			return this.ChallengeID + " a:" + this.IsActive;
		}

		public string ChallengeID;

		public DateTime EndTimeUTC;

		public bool IsRewardAvailable;
	}

	/// <summary>
	/// MakePublicEntry truncates the double score, so 99.9 becomes 99.
	/// </summary>
	private struct LeaderboardEntryResponseJSON
	{
		public AlphaClient.CompetitiveLeaderboardEntry MakePublicEntry()
		{
			return new AlphaClient.CompetitiveLeaderboardEntry
			{
				PlayerID = this.id,
				PlayerNick = this.nick,
				Score = (int)this.score
			};
		}

		public string nick;

		public string id;

		public double score;
	}

	/// <summary>
	/// isValid is true when the request succeeded; content is then the server body, otherwise a
	/// fixed error message.
	/// </summary>
	public delegate void GiftHandler(bool isValid, string content);

	private class ActiveForPlayerJSON
	{
		public bool active;

		public string challenge_id;

		public string end_time;

		public bool is_reward_available;
	}

	private class NewChallengeJSON
	{
		public string challenge_id;
	}

	/// <summary>
	/// SetPlayerNickname is the only code here that produces these values.
	/// </summary>
	public enum PlayerNickStatus
	{
		OK,
		ErrorDuplicateNickname,
		ErrorUnknown,
		ErrorBannedName
	}

	private struct PlayerPostJSON
	{
		public string player_id;

		public string nick;
	}

	/// <summary>
	/// Both lists are null when the history request fails.
	/// </summary>
	public delegate void RecentMatchesHandler(IList<string> recentChallenges, IList<string> recentResponses);

	private struct ChallengeInstanceRequestJSON
	{
		public string player_id;

		public int score;

		public string event_id;

		public int seed;
	}

	private struct CompetitiveResponsePostJSON
	{
		public string responding_player_id;

		public int score;

		public string challenge_id;
	}

	/// <summary>
	/// Public result per challenge from GetCompetitiveChallengeSummaries; OurScore is truncated
	/// from the server's double.
	/// </summary>
	public struct ChallengeSummary
	{
		public int OurScore;

		public int OurRank;

		public int ResponseCount;

		public string ChallengerID;

		public string ChallengerNick;

		public DateTime EndTimeUTC;

		public bool IsRewardAvailable;
	}

	/// <summary>
	/// Field names must match the reply keys exactly, including challenging_player_nic.
	/// </summary>
	private struct ChallengeSummaryJSON
	{
		public string challenging_player_id;

		public string challenging_player_nic;

		public int response_count;

		public double wrt_player_score;

		public int wrt_player_pos;

		public string end_time;

		public bool is_rewarded;
	}

	private struct ChallengeSummaryPostJSON
	{
		public string wrt_player_id;

		public IList<string> challenges;
	}

	/// <summary>
	/// score stays a string here; PopulateResponseList parses it and skips entries that fail.
	/// </summary>
	private struct CompetitiveResponseJSON
	{
		public string responding_player_id;

		public string nick;

		public string score;

		public string madlib;

		public string bear_skin;
	}

	/// <summary>
	/// score, seed and is_rewarded are strings here and are converted in GetCompetitiveInstance.
	/// </summary>
	private struct CompetitiveChallengeInstanceJSON
	{
		public string event_id;

		public string score;

		public string seed;

		public string madlib;

		public string madlib_class;

		public string bear_skin;

		public string player_id;

		public string player_nick;

		public int player_rank;

		public AlphaClient.CompetitiveResponseJSON[] responses;

		public int challenge_response_count;

		public string is_rewarded;

		public string end_time;

		public string link;
	}

	/// <summary>
	/// PlayerRank is derived as NeighbourStartRank + 1; both arrays are empty rather than null when
	/// the reply omits them.
	/// </summary>
	public struct CompetitiveLeaderboard
	{
		public AlphaClient.CompetitiveLeaderboardEntry[] Leaders;

		public int PlayerRank;

		public int NeighbourStartRank;

		public AlphaClient.CompetitiveLeaderboardEntry[] PlayerNeighbours;

		public int BoardSize;
	}

	private struct LeaderboardsResponseJSON
	{
		public AlphaClient.LeaderboardEntryResponseJSON[] leaders;

		public int neighbours_start_rank;

		public AlphaClient.LeaderboardEntryResponseJSON[] neighbours;

		public int board_size;
	}

	public struct CompetitiveLeaderboardEntry
	{
		public string PlayerID;

		public string PlayerNick;

		public int Score;
	}

	/// <summary>
	/// Request body shared by the leaderboard and reward-claim calls.
	/// </summary>
	private struct PlayerChallengeTuple
	{
		public string challenge_id;

		public string player_id;
	}
}
