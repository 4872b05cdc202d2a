/*
 * Static wrappers that configure a contactless card reader and start or cancel its transactions
 * over a framed command protocol. Most methods follow the same path: check the input, build a
 * request with GardaTia.Common.vivoP2Command from a command byte, a subcommand byte and an
 * optional payload, and send it with MilaRexComm.sendCommand. They then read the reply's status
 * byte at offset 11 and, on success, the payload that starts at offset 14. The list methods parse
 * that payload into tag groups and filter them locally, and the key list needs one request per
 * RID. The transaction methods also set shared state on ZALNORIA_Device and MilaRexComm that later
 * listening and callbacks depend on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using GardaTia;

namespace KioskIII_ctls
{
    /// <summary>
    /// Holds no state of its own: every method is static, and the only shared state is the
    /// ZALNORIA_Device and MilaRexComm fields that the transaction methods set.
    /// </summary>
    class MilaRex_ctls
    {

        public static string DLL_Version()
        {
            // The version comes from this assembly's metadata, not from the reader.
            Assembly assembly = typeof(MilaRex_ctls).GetTypeInfo().Assembly;
            // FullName starts with the simple name followed by a comma, so the first split element
            // is the bare assembly name.
            string programName = assembly.FullName.Split(',')[0];
            string releaseDate = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            return string.Format("{0}, Version {1}\r\n", programName, releaseDate);
        }


		public static RETURN_CODE ctls_removeApplicationData(byte[] AID)
		{
			if (AID == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			if (AID.Length == 0)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // The payload is a single TLV with tag 9F06, a one-byte length written as two hex
            // digits and the AID bytes; a 7-byte AID gives "9F0607" followed by its 14 hex digits.
            req = GardaTia.Common.vivoP2Command(0x04, 0x04, GardaTia.Common.getByteArray("9F06" + AID.Length.ToString("X2") + GardaTia.Common.getHexStringFromBytes(AID)));
            // A request shorter than two bytes means the command could not be framed, so nothing
            // is sent.
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            // If the reply is still the single zero byte that rsp was initialised with, no answer
            // arrived, and this counts as a timeout even when sendCommand reported success.
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            // Byte 11 of the reply is the status; any nonzero value is mapped to an error code
            // together with byte 9, which is passed to getIDGError as its first argument.
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                return rt;
            }
        }

		public static RETURN_CODE ctls_removeCAPK(byte[] capk)
		{
			if (capk == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			if (capk.Length == 0)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // The caller's bytes are sent as given; unlike ctls_setCAPK, this method does no
            // length check and swaps no bytes.
            req = GardaTia.Common.vivoP2Command(0xd0, 0x04, capk);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                return rt;
            }
        }

		public static RETURN_CODE ctls_removeAllCAPK()
		{
            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // This uses the same command byte as the single-key calls but takes no payload, so the
            // reader receives no key identifier.
            req = GardaTia.Common.vivoP2Command(0xd0, 0x05);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                return rt;
            }
        }

		public static RETURN_CODE ctls_removeAllApplicationData()
		{
			byte[][] response = null;
			// The AIDs come from the shared controller's own list call, so this method removes
			// exactly what that call reports.
			RETURN_CODE rt = GardaTia.ZALNORIA_Device.SharedController.ctls_retrieveAIDList(ref response);
			// A successful call that yields a null list returns success without removing anything.
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS || response == null)
			{
				return rt;
			}
			// Each removal's result overwrites rt, so only the last AID's outcome is returned; an
			// empty list returns the list call's success.
			foreach (byte[] AID in response)
			{
				rt = GardaTia.ZALNORIA_Device.SharedController.ctls_removeApplicationData(AID);
			}
			return rt;
		}

		public static RETURN_CODE ctls_getAllConfigurationGroups()
		{
            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };
            // Any pending wait for additional data is cancelled first, so an earlier request's
            // leftover data is not taken as this reply.
            GardaTia.MilaRexComm.cancelWaitForAdditionalData();
            req = GardaTia.Common.vivoP2Command(0x03, 0x07);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            // This query passes a longer wait value than the default send, because the reply holds
            // every group.
            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true, 6000);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                // The payload after the 14-byte header is split into groups wherever an FFE4 tag
                // starts.
                byte[] response = new byte[rsp.Length - 14];
                Array.Copy(rsp, 14, response, 0, response.Length);
                Dictionary<string, Dictionary<string, string>>[] Groups =
                    GardaTia.Common.processTLVByFFE4(response);
                if (Groups.Count() > 0)
                {
                    // The groups are not returned; each group's unencrypted tags are re-encoded
                    // and sent through a ConfigurationGroup callback, one callback per group.
                    foreach (Dictionary<string, Dictionary<string, string>> Group in Groups)
                    {
                        Dictionary<string, string> UnEncrypted = null;
                        if (Group.TryGetValue("unencrypted", out UnEncrypted))
                        {
                            GardaTia.ZALNORIA_Device.sendCallback(DeviceState.ConfigurationGroup, GardaTia.Common.encodeTags(UnEncrypted), null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
                        }
                    }
                }
                return rt;
            }
        }

        public static RETURN_CODE ctls_retrieveAIDList(ref byte[][] response)
		{
			byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };

			// The reply lists every stored application as a group of tags, and the filtering is
			// done locally below.
			req = GardaTia.Common.vivoP2Command(0x03, 0x05);
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (rsp.Length == 1 && rsp[0] == (byte)'\0')
			{
				return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
			}
			if (rsp[11] != 0x00)
			{
				return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
			}
			else
			{
				// The first 14 reply bytes are header, so a 20-byte reply leaves a 6-byte TLV
				// payload.
				byte[] _response = new byte[rsp.Length-14];
				Array.Copy(rsp, 14, _response, 0, _response.Length);
				Dictionary<string,Dictionary<string,string>>[] Applications = 
					GardaTia.Common.processTLVByFFE4(_response);
				// If no groups are parsed, response is left as the caller passed it, which may be
				// null.
				if (Applications.Count() > 0)
				{
					// The array is sized for every group, and only i slots are filled.
					response = new byte[Applications.Count()][];
					int i = 0;
					foreach (Dictionary<string,Dictionary<string,string>> Application in Applications)
					{
						Dictionary<string, string> UnEncrypted = null;
						if (Application.TryGetValue("unencrypted",out UnEncrypted))
						{
							string StatusCode = null;
							if (UnEncrypted.TryGetValue("FFE4",out StatusCode))
							{
								// A missing FFE4 value is read as "00", so the group passes the
								// filter below; a value that is not hex makes Convert.ToInt32
								// throw a FormatException.
								if (StatusCode == null)
									StatusCode = "00";
								// Only groups whose FFE4 value, read as hex, is below 8 are listed.
								if (Convert.ToInt32(StatusCode, 16) < 8)
								{
									string ResponseAID = null;
									// A group that passes the filter but has no 9F06 tag is
									// skipped and takes up no slot.
									if (UnEncrypted.TryGetValue("9F06", out ResponseAID))
									{
										response[i++] =
											GardaTia.Common.getByteArray(ResponseAID);
									}
								}
							}
						}
					}
					// The filled slots are copied out and back into an array of exactly i entries;
					// for example, groups with FFE4 values 00, 08 and 01 leave two AIDs.
					byte[][] _response1 = new byte[i][];
					for (int j = 0; j < i; j++)
					{
						_response1[j] = response[j];
					}
					response = new byte[i][];
					for (int j = 0; j < i; j++)
					{
						response[j] = _response1[j];
					}
				}
				return rt;
			}
        }

		public static RETURN_CODE ctls_setApplicationData(byte[] tlv)
		{
			if (tlv == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			if (tlv.Length == 0)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };
            // Subcommand 0x02 stores the caller's TLV as sent, with a longer wait than the
            // default, and the reply carries no data to return.
            req = GardaTia.Common.vivoP2Command(0x04,0x02,tlv);
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true, 5000);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (rsp.Length == 1 && rsp[0] == (byte)'\0')
			{
				return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
			}
			if (rsp[11] != 0x00)
			{
				return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
			}
			else
			{
				return rt;
			}
        }

		public static RETURN_CODE ctls_setConfigurationGroup(byte[] tlv)
		{
			if (tlv == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			if (tlv.Length == 0)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

			byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };

			// Subcommand 0x03 stores a configuration group; the group number must be inside the
			// caller's TLV, because this method adds nothing.
			req = GardaTia.Common.vivoP2Command(0x04, 0x03, tlv);
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true, 5000);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (rsp.Length == 1 && rsp[0] == (byte)'\0')
			{
				return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
			}
			if (rsp[11] != 0x00)
			{
				return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
			}
			else
			{
				return rt;
			}
        }

        public static RETURN_CODE ctls_setTerminalData(byte[] tlv)
		{
			if (tlv == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			if (tlv.Length == 0)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // The TLV is parsed only to reject input that yields no tags; the raw bytes, not the
            // parsed tags, are what get sent.
            Dictionary<string, string> tags = GardaTia.Common.processTLVUnencrypted(tlv);
            if (tags == null)
                return RETURN_CODE.INVALID_PARAMETER;
            if (tags.Count == 0)
                return RETURN_CODE.INVALID_PARAMETER;

            req = GardaTia.Common.vivoP2Command(0x04, 0x00, tlv);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                return rt;
            }
        }

		public static RETURN_CODE ctls_setCAPK(byte[] key)
        {
			if (key == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			// At least 34 bytes are needed because bytes 32 and 33 are swapped below.
			if (key.Length < 34)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

			byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };

            //modified for NO PIN and AN 26.10
            key = (byte[])key.Clone();
            byte st_byte = key[33];
            key[33] = key[32];
            key[32] = st_byte;

            req = GardaTia.Common.vivoP2Command(0xd0, 0x03, key);
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (rsp.Length == 1 && rsp[0] == (byte)'\0')
			{
				return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
			}
			if (rsp[11] != 0x00)
			{
				return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
			}
			else
			{
				return rt;
			}
        }

		public static RETURN_CODE ctls_retrieveApplicationData(byte[] AID, ref byte[] tlv)
		{
			if (AID == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			if (AID.Length == 0)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // The same list command as ctls_retrieveAIDList is sent with no AID, so the reader
            // returns all applications and the match is found locally.
            req = GardaTia.Common.vivoP2Command(0x03, 0x05);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                byte[] response = new byte[rsp.Length - 14];
                Array.Copy(rsp, 14, response, 0, response.Length);
                Dictionary<string, Dictionary<string, string>>[] Groups =
                    GardaTia.Common.processTLVByFFE4(response);
                if (Groups.Count() > 0)
                {
                    foreach (Dictionary<string, Dictionary<string, string>> Group in Groups)
                    {
                        Dictionary<string, string> UnEncrypted = null;
                        if (Group.TryGetValue("unencrypted", out UnEncrypted))
                        {
                            string StatusCode = null;
                            if (UnEncrypted.TryGetValue("FFE4", out StatusCode))
                            {
                                if (StatusCode == null)
                                    StatusCode = "00";
                                if (Convert.ToInt32(StatusCode, 16) < 8)
                                {
                                    string ResponseAID = null;
                                    if (UnEncrypted.TryGetValue("9F06", out ResponseAID))
                                    {
                                        // The AIDs are compared as upper-case hex strings, so case
                                        // does not matter, and the first matching group wins.
                                        if (ResponseAID.ToUpper().Equals(GardaTia.Common.getHexStringFromBytes(AID).ToUpper()))
                                        {
                                            // Only the unencrypted tags of the match are
                                            // re-encoded into tlv.
                                            tlv = GardaTia.Common.encodeTags(UnEncrypted);
                                            return rt;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // When no group matches, the result is still success and tlv is unchanged, so
                // callers must check whether tlv was set.
                return rt;
            }
        }

		public static RETURN_CODE ctls_retrieveCAPK(byte[] capk, ref byte[] key)
		{
			if (capk == null)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}
			if (capk.Length == 0)
			{
				return RETURN_CODE.INVALID_PARAMETER;
			}

            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // The caller's identifier bytes are sent as given, and the reply payload is the stored
            // key.
            req = GardaTia.Common.vivoP2Command(0xd0, 0x01, capk);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                key = new byte[rsp.Length - 14];
                Array.Copy(rsp, 14, key, 0, key.Length);

                //modified for NO PIN and AN 26.10
                byte st_byte = key[26];
                key[26] = key[27];
                key[27] = st_byte;

                return rt;
            }
        }

		private static RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
        {
			byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };

			req = GardaTia.Common.vivoP2Command(0xd0, 0x07, RID);
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (rsp.Length == 1 && rsp[0] == (byte)'\0')
			{
				return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
			}
			if (rsp[11] != 0x00)
			{
				return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
			}
			else
			{
				// Bytes 12 and 13 hold the payload length, high byte first; for example, 0x00 and
				// 0x08 give 8.
				int Len = rsp[12] * 256 + rsp[13];
                // The first five payload bytes are skipped, so each remaining byte is one index;
                // with Len=8 the indexes are rsp[19], rsp[20] and rsp[21].
                indexes = new byte[Len - 5];
				// A reply of 19 bytes or less has no room past the skipped bytes and yields an
				// empty index array.
				if (rsp.Length > 19)
				{
					for (var i = 0;i < indexes.Length;i++)
					{
						indexes[i] = rsp[i + 14 + 5];
					}
				}
				else
				{
					indexes = new byte[0];
				}

				return rt;
			}
        }

        private static RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
        {
			byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };

			req = GardaTia.Common.vivoP2Command(0xd0, 0x06);
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (rsp.Length == 1 && rsp[0] == (byte)'\0')
			{
				return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
			}
			if (rsp[11] != 0x00)
			{
				return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
			}
			else
			{
				// The raw payload is returned; ctls_retrieveCAPKList reads it in 5-byte RID steps.
				keys = new byte[rsp.Length - 14];
				Array.Copy(rsp, 14, keys, 0, keys.Length);
				return rt;
			}
        }

		public static RETURN_CODE ctls_retrieveCAPKList(ref byte[] keys)
        {
			byte[] _keys = null;
			// The RID list failing ends the call at once, and keys is not assigned.
			RETURN_CODE rt = MilaRex_ctls.ctls_retrieveCAPKRIDList(ref _keys);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			// Each output record is six bytes, so this buffer holds at most 166 records.
			byte[] entries = new byte[1000];
			int Ptr=0;
			for (int i=0;i<_keys.Length;i+=5)
			{
				byte[] key = new byte[] { _keys[i], _keys[i + 1], _keys[i + 2], _keys[i + 3], _keys[i + 4] };
			
				byte[] indexes = null;
				// A pause comes before each per-RID request, so a list of n RIDs takes at least n
				// times that pause.
				GardaTia.Common.pause(700);
				// Any failure aborts the whole list and returns that code, with keys not assigned.
				rt = ctls_retrieveCAPKRIDIndexes(key,ref indexes);
				if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
				{
					return rt;
				}
				// Each index becomes one record made of the five RID bytes and the index; for
				// example, RID 11 22 33 44 55 with indexes 01 and 07 gives 11 22 33 44 55 01 11 22
				// 33 44 55 07.
				for (int j=0;j<indexes.Length;j++)
				{
					entries[Ptr++] = key[0];
					entries[Ptr++] = key[1];
					entries[Ptr++] = key[2];
					entries[Ptr++] = key[3];
					entries[Ptr++] = key[4];
					entries[Ptr++] = indexes[j];
				}
			}
			// The records are copied into an array of exactly Ptr bytes, so an empty list gives a
			// zero-length array.
			keys = new byte[Ptr];
			for (var i=0;i<keys.Length;i++)
			{
				keys[i] = entries[i];
			}

			return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

		public static RETURN_CODE ctls_removeConfigurationGroup(int group)
		{
            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // The group number is sent as TLV FFE4 with a one-byte length, so group 5 gives
            // "FFE40105"; only 0 to 255 fits that length.
            req = GardaTia.Common.vivoP2Command(0x04, 0x05, GardaTia.Common.getByteArray("FFE401" + group.ToString("X2")));
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                return rt;
            }
        }

		public static RETURN_CODE ctls_getConfigurationGroup(int group, ref byte[] tlv)
		{
			byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };

			// This uses the same FFE4 encoding as ctls_removeConfigurationGroup, and the reply
			// payload after the 14-byte header is returned untouched.
			req = GardaTia.Common.vivoP2Command(0x03, 0x06, GardaTia.Common.getByteArray("FFE401" + group.ToString("X2")));
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (rsp.Length == 1 && rsp[0] == (byte)'\0')
			{
				return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
			}
			if (rsp[11] != 0x00)
			{
				return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
			}
			else
			{
				tlv = new byte[rsp.Length - 14];
				Array.Copy(rsp, 14, tlv, 0, tlv.Length);
				return rt;
			}
        }

		public static RETURN_CODE ctls_retrieveTerminalData(ref byte[] tlv)
		{
            byte[] rsp = new byte[1] { 0x00 };
            byte[] req = new byte[1] { 0x00 };

            // The terminal data comes back as the raw TLV payload after the header.
            req = GardaTia.Common.vivoP2Command(0x03, 0x02);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }
            if (rsp.Length == 1 && rsp[0] == (byte)'\0')
            {
                return RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE;
            }
            if (rsp[11] != 0x00)
            {
                return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
            }
            else
            {
                tlv = new byte[rsp.Length - 14];
                Array.Copy(rsp, 14, tlv, 0, tlv.Length);
                return rt;
            }
        }

		public static RETURN_CODE ctls_enableL2Application(bool enable)
		{
			byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };

			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}

            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, true);
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			// A first reply byte of 0x06 means success; any other reply that does not match the
			// cases below gives GENERAL_ERROR_CODE.
			if (rsp[0] != 0x06)
			{
				if (rsp.Length == 3 || rsp.Length == 6)
				{
					if (rsp[0] == 0x15)
					{
						// For 3- or 6-byte replies that start with 0x15, bytes 1 and 2 form the
						// code, high byte first; for example, 15 12 34 gives 0x1234.
						return (RETURN_CODE)((rsp[1] << 8) + rsp[2]);
					}
				}
				else if (rsp.Length == 2)
				{
					if (rsp[0] == 0x15)
					{
						// For a 2-byte reply that starts with 0x15, the code is 0xBB00 plus byte
						// 1; for example, 15 01 gives 0xBB01.
						return (RETURN_CODE)0xBB00 + rsp[1];
					}
				}
				return RETURN_CODE.GENERAL_ERROR_CODE;
			}
			else
			{
				return rt;
			}
        }

		public static RETURN_CODE ctls_startTransaction(double amount,double amtOther,int exponent,int type,int timeout,
			byte[] tags,bool forceOnline)
		{
            // Tags queued from a previous transaction are cleared before a new one starts.
            GardaTia.ZALNORIA_Device._tagQueue = null;
            byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };
			bool waitForLightedResponse = false;

            // timeout is in seconds and is converted here for the listener, and the same value is
            // sent to the reader as one byte below, so it must fit 0 to 255.
            GardaTia.MilaRexComm.setListenTimeout(timeout * 1000);
            GardaTia.ZALNORIA_Device._forceOnline = forceOnline;
			GardaTia.ZALNORIA_Device._timeout = timeout;

			if (tags == null)
			{
				tags = new byte[0];
			}
            // Tags the caller supplies take priority; each default below is added only when its
            // tag is absent.
            Dictionary<string, string> _tags = GardaTia.Common.processTLVUnencrypted(tags);
			string tagValue=null;
			if (!_tags.TryGetValue("9F02",out tagValue))   // Amount, Authorized
			{
				// The amount is scaled by 10^exponent and rounded to whole minor units, e.g. 12.34
				// with exponent 2 gives 1234, sent as "000000001234".
				long AmtAuth = (long)System.Math.Round(amount * System.Math.Pow(10,exponent));
				_tags.Add("9F02", AmtAuth.ToString("D12"));
			}
			if (!_tags.TryGetValue("9F03",out tagValue))   // Amount, Other
			{
				// Amounts use Math.Round's default midpoint rule, which rounds to even, so 0.125
				// with exponent 2 gives 12, not 13.
				long AmtOther = (long)System.Math.Round(amtOther * System.Math.Pow(10,exponent));
				_tags.Add("9F03", AmtOther.ToString("D12"));
			}
			if (!_tags.TryGetValue("9C",out tagValue))   // Transaction Type
			{
				// The transaction type is written as two hex digits, so type 0 gives "00" and type
				// 32 gives "20".
				_tags.Add("9C", type.ToString("X2"));
			}
			// One timestamp feeds both the date and the time, so they cannot straddle a clock
			// tick; characters 2 to 7 are yyMMdd and characters 8 to 13 are HHmmss.
			string timestamp = System.DateTime.Now.ToString("yyyyMMddHHmmss");
			if (!_tags.TryGetValue("9A",out tagValue))   // Transaction Date YYMMDD
			{
				_tags.Add("9A", timestamp.Substring(2, 6));
			}
			if (!_tags.TryGetValue("9F21",out tagValue))   // Transaction Time HHMMSS
			{
				_tags.Add("9F21", timestamp.Substring(8, 6));
			}
			GardaTia.MilaRexComm Dev = GardaTia.Profile.getComm(GardaTia.ZALNORIA_Device.getDeviceType(),
				GardaTia.ZALNORIA_Device.getConnectionType());
            if (Dev != null)
            {
                // Burst mode is turned off and poll mode is set to 1 before the transaction, and
                // bypassCheck is raised before each of these calls.
                if (Dev.burstMode)
                {
                    GardaTia.ZALNORIA_Device.bypassCheck = true;
                    GardaTia.ZALNORIA_Device.sharedController.device_setBurstMode(0);
                }
                if (Dev.autoPoll)
                {
                    GardaTia.ZALNORIA_Device.bypassCheck = true;
                    GardaTia.ZALNORIA_Device.sharedController.device_setPollMode(1);
                }
            }
			// possibleResponse is called before sending, so the communication layer is ready for
			// the transaction's reply.
			GardaTia.MilaRexComm.possibleResponse();
			// The payload is one byte of timeout followed by the encoded tags.
			req = GardaTia.Common.vivoP2Command(0x02,0x40, 
				GardaTia.Common.getByteArray(timeout.ToString("X2")+
				GardaTia.Common.getHexStringFromBytes(GardaTia.Common.encodeTags(_tags))));
            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
			if (req.Length < 2)
			{
				return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
			}
			// The reader is not asked to wait for a lighted response, and only a short wait is
			// allowed.
			rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, waitForLightedResponse, 500);
			// A timeout here counts as success, because the transaction outcome is not expected in
			// this reply.
			if (rt == RETURN_CODE.TIMEOUT_WAITING_FOR_RESPONSE)
			{
				rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
			}
			else
			{
				// Only a reply longer than 11 bytes with a nonzero status is treated as an error,
				// and waiting for more data is cancelled before that error is returned.
				if (rsp.Length > 11)
				{
					if (rsp[11] != 0x00)
					{
						GardaTia.MilaRexComm.cancelWaitForAdditionalData();
						return GardaTia.Common.getIDGError(rsp[9], rsp[11]);
					}
				}
			}
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			// emvEvent marks a transaction as in progress; ctls_cancelTransaction clears it.
			GardaTia.ZALNORIA_Device.emvEvent = true;
			return rt;
        }

		public static RETURN_CODE ctls_cancelTransaction()
		{
			// The communication layer is told to cancel, and the in-progress flag is cleared,
			// before the cancel command is sent.
			GardaTia.MilaRexComm.transactionCancel();
			if (GardaTia.ZALNORIA_Device.emvEvent)
				GardaTia.ZALNORIA_Device.emvEvent = false;
            // Listening is paused so that the cancel reply is not handled as transaction data, and
            // it resumes after the callback.
            GardaTia.Profile.pauseListen();
            byte[] rsp = new byte[1] { 0x00 };
			byte[] req = new byte[1] { 0x00 };
            bool waitForLightedResponse = false;
            req = GardaTia.Common.vivoP2Command(0x05, 0x01);
            if (req.Length < 2)
            {
                return RETURN_CODE.STRUCTURED_PACKET_SIZE_ERROR;
            }
            RETURN_CODE rt = GardaTia.MilaRexComm.sendCommand(req, ref rsp, waitForLightedResponse);
            // The TransactionCancelled callback always reports success, whatever the cancel
            // command returned; the command's own result is in the return value.
            GardaTia.ZALNORIA_Device.sendCallback(DeviceState.TransactionCancelled, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);
            GardaTia.Profile.resumeListen();
            return rt;
        }



    }
}
