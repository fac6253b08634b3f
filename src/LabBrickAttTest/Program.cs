/*
 * Configures one network-attached attenuator through LDATest.LDAEthWrapper from command-line
 * options. ParseCommandLine walks the arguments with a CommandState machine, storing values in
 * static fields and raising gbWant flags. Main then opens the device at the address given with -d,
 * optionally prints its settings, sends each flagged setting in a fixed order, starts or stops a
 * ramp, and polls attenuation unless batch mode was chosen. Levels in dB are sent as integers in
 * 0.05 dB units (multiplied by 20) and frequencies in 0.1 MHz units (multiplied by 10). Each
 * wrapper call returns a status that CheckAPISet reports when it is not STATUS_OK.
 */
using System;
using System.Text;

namespace LabBrickAttTest
{
	/// <summary>
	/// All state is static: the parser fills the fields and Main reads them, so ParseCommandLine
	/// must run before anything is sent.
	/// </summary>
	static class LDAUSBCsharpExample
	{
		private const string THIS_FILE_DATE = "10-15-2026";
		/// <summary>
		/// Bits of the -g mode value tested in Main: 5 is 0x4|0x1 (downward, once) and 18 is
		/// 0x10|0x2 (bidirectional, continuous). The 0x2 bit itself is never tested, so continuous
		/// means only that 0x1 is clear.
		/// </summary>
		const int	CL_SWP_DIRECTION		=	0x4;			// Sweep direction bit
		const int	CL_SWP_CONTINUOUS		=	0x2;			// Sweep mode bit
		const int	CL_SWP_ONCE				=	0x1;			// Sweep mode bit
		const int	CL_SWP_BIDIRECTIONALLY	=	0x10;		// Bidirectional sweep mode bit

		const int	PROFILE_ONCE			=	0x1;			// Profile Mode setting for once
		const int	PROFILE_REPEAT			=	0x2;			// Profile Mode setting for repeat
		const int	PROFILE_OFF				=	0x0;			// Profile Mode setting to disable

		private const int DEFAULT_FEATURE	=	0x0000;      // Legendary featureless device
		private const int HAS_BIDIR_RAMPS	=	0x0001;		// New devices support bidirectional ramps
		private const int HAS_PROFILES		=	0x0002;		// New devices support fancy profiles
		private const int HAS_HIRES			=	0x0004;		// New devices support high resolution 0.05 DB steps
		private const int HAS_4CHANNELS		=	0x0008;		// If set, this device has 4 output ports
		private const int HAS_8CHANNELS		=	0x0010;		// If set, this device has 8 output ports
		private const int HAS_LONG_PROFILE	=	0x0020;		// If set, the device is able to do a 4096 length profile
		private const int HAS_MCHANNELS		=	0x0040;		// If set, the device is able to do multiple channels per unit

		/// <summary>
		/// Also used as the upper bound when checking the channel count read in the polling loop;
		/// counts outside 1..64 are treated as 1.
		/// </summary>
		private const int	MAXDEVICES			= (64);
		/// <summary>
		/// Wrapper results are compared against STATUS_OK; any other value is reported by
		/// CheckAPISet.
		/// </summary>
		private const int	STATUS_OK			= (0);
		private const int	STATUS_ERROR		= (1);
		private const  int MAX_PATTERN_LENGTH	= (8);			// Number of sweep params in ethernet command
		private const  int MAX_NETBUFF			= (16);
		private const  int MAX_MODELNAME			= (32);			// Longest model number that can be returned
		private const string DELIM = ".";

		/// <summary>
		/// Set by -d after lowercasing and used as the device key in every wrapper call; Main only
		/// proceeds when is_valid_ip accepted it.
		/// </summary>
		private static string deviceip = "";
		/// <summary>
		/// Receives the model name as bytes; Main zeroes it before the read so that trimming NULs
		/// after ASCII decoding leaves only the name.
		/// </summary>
		private static byte[] MyDeviceName																		=	new byte[MAX_MODELNAME];
		private	static int	IdleTime																			=	1;
		private	static int	HoldTime																			=	1;
		/// <summary>
		/// Ramp and attenuation values are held in dB as parsed and converted to 0.05 dB integer
		/// units only when sent, so the default stop of 63.0 becomes 1260.
		/// </summary>
		private	static float AStart																				=	0.0f;
		private	static float AStop																				=	63.0f;
		private	static int	Dwell																				=	1000;
		private	static int	Dwell2																				=	1000;
		private	static float AStep																				=	0.5f;
		private	static float AStep2																				=	0.5f;
		/// <summary>
		/// Held in MHz; Main scales it by 10 and clamps it to the device's reported range before
		/// sending.
		/// </summary>
		private	static float WorkingFrequency																	=	0.0f;
		private	static float Attenuation																		=	0.0f;
		/// <summary>
		/// Scaled copies in 0.05 dB units, filled in Main just before the matching wrapper call.
		/// </summary>
		private	static int ScaledAttenuation																	=	0;
		private	static int ScaledStart																			=	0;
		private	static int ScaledStop																			=	0;
		private	static int ScaledStep																			=	0;
		private	static int ScaledStep2																			=	0;
		/// <summary>
		/// Shared out-parameter for every wrapper read; each value is used before the next call
		/// overwrites it.
		/// </summary>
		private	static int respdata																				=	0;
		private	static int SerialNumber																			=	0;
		private	static int Sweep_mode																			=	0;
		private	static int ProfileIndex																			=	0;
		private	static int ProfileLength																		=	0;
		private	static int ProfileValue																			=	0;
		/// <summary>
		/// Defaults to 1 and is sent as a channel selection only when -c is given, though it is
		/// passed to SetAttenuationQ and printed in messages either way.
		/// </summary>
		private	static int Channel																				=	1;


		/// <summary>
		/// Set by the parser only when -d carried a valid address; Main refuses to continue without
		/// it.
		/// </summary>
		private static bool gbDeviceOpen = false;
		/// <summary>
		/// Each gbWant flag is raised by the parser when its command is seen and checked once by
		/// Main to decide whether that setting is sent.
		/// </summary>
		private static bool gbWantReadSettings = false;
		private static bool gbWantSetIdle = false;
		private	static bool gbWantSetHold																		=	false;
		private	static bool gbWantSetAStart																		=	false;
		private	static bool gbWantSetAStop																		=	false;
		private	static bool gbWantSetDwell																		=	false;
		private	static bool gbWantSetDwell2																		=	false;
		private	static bool gbWantStartSweep																	=	false;
		private	static bool gbWantSetAStep																		=	false;
		private	static bool gbWantSetAStep2																		=	false;
		private	static bool gbWantSetWorkingFrequency															=	false;
		private	static bool gbWantSetAttenuation																=	false;
		private	static bool gbWantSaveSettings																	=	false;
		private	static bool gbWantGetParam																		=	false;
		/// <summary>
		/// Batch mode skips the 400-sample polling loop; quiet mode suppresses most, but not all,
		/// console output.
		/// </summary>
		private	static bool gbBatchMode																			=	false;
		private	static bool gbQuietMode																			=	false;
		private	static bool gbWantSetProfileElement																=	false;
		private	static bool gbWantSetProfileLength																=	false;
		private	static bool gbWantChannel																		=	false;

		// First phase, command input state used for parsing the command line.
		enum CommandState
		{
			/// <summary>
			/// wantDash is both the start state and the state each value case returns to; parsing
			/// succeeds only if the arguments end in it.
			/// </summary>
			wantDash = 0,
			wantDevSubstring,
			wantIdle,
			wantAStart,
			wantAStop,
			wantDwell,
			wantAStep,
			wantAtten,
			wantSweep,
			wantGetParam,
			wantDevIP,
			wantDevRange,
			wantDwell2,
			wantAStep2,
			wantHold,
			/// <summary>
			/// wantDwellPhase and wantStepPhase read the phase number that precedes the value for
			/// -t and -i, then move to the phase-specific value state.
			/// </summary>
			wantDwellPhase,
			wantStepPhase,
			wantWorkingFrequency,
			wantChannel
		};

		/// <summary>
		/// Returns 1 when every character is an ASCII digit and 0 otherwise; an empty string has no
		/// characters and so returns 1, leaving int.TryParse to reject it.
		/// </summary>
		static int valid_digit(string ip_str)
		{
			foreach (char ch in ip_str)
			{
				if (ch < '0' || ch > '9')
				{
					return 0;
				}
			}
			return 1;
		}

		static int is_valid_ip(string ip_str)
		{
			var dots = 0;
			int numVal;
			string[] parts;

			if (ip_str == null)
			{
				return 0;
			}


			// StringSplitOptions.None keeps empty parts, so "1..2.3" yields an empty part that
			// fails int.TryParse and rejects the address.
			parts = ip_str.Split(new[] { DELIM }, StringSplitOptions.None);
			for (var partIndex = 0; partIndex < parts.Length; partIndex++)
			{
				var part = parts[partIndex];
				// Checked before TryParse so that text TryParse would accept, such as "+1" or "
				// 1", is refused.
				if (valid_digit(part) == 0)
				{
					return 0;
				}
				if (!int.TryParse(part, out numVal))
				{
					return 0;
				}
				if (numVal >= 0 && numVal <= 255)
				{
					// The last part has no dot after it, so it is not counted.
					if (partIndex != parts.Length - 1)
					{
						dots++;
					}
					continue;
				}
				else
				{
					return 0;
				}
			}
			if (dots != 3)
			{
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Printed on syntax errors, unknown commands and missing values; options match
		/// case-insensitively because ParseCommandLine lowercases each argument.
		/// </summary>
		static void PrintHelp()
		{
			Console.WriteLine("Teldenex Attenuator Demonstration");
			Console.WriteLine();
			Console.WriteLine("Hit CTRL+C to exit");
			Console.WriteLine();
			Console.WriteLine(" --- Overall modes and device selection. Defaults to first device ---");
			Console.WriteLine("  -d i\t\tSelect the device to work with, i is the device ip address (192.168.100.11)\n");
			Console.WriteLine("  -y\t\tSave the current settings in the device.");
			Console.WriteLine();
			Console.WriteLine("  -b\t\tBatch mode, exit immediately after sending commands to the Lab Bricks.");
			Console.WriteLine("  -q\t\tQuiet mode, skip most outputs.");
			Console.WriteLine("  -r\t\tDisplay information about the device.");
			Console.WriteLine();
			Console.WriteLine(" --- Commands to set parameters and start ramp --- ");
			Console.WriteLine("  -c n\t\tSet the active channel");
			Console.WriteLine("  -f nn\t\tSet working frequency, nn is working frequency in MHz");
			Console.WriteLine("  -a nn\t\tSet attenuation, nn is attenuation in db units");
			Console.WriteLine("  -w nn\t\tSet idle time between attenuator ramps, nn is time in ms.");
			Console.WriteLine("  -h nn\t\tSet hold time between ramp phases");
			Console.WriteLine("  -s nn\t\tSet ramp start value, nn is start value in db units");
			Console.WriteLine("  -e nn\t\tSet ramp end value, nn is end value in db units, p is ramp phase");
			Console.WriteLine("  -t p nn\tSet time to dwell on each attenuation value, nn is time in ms., p is ramp phase 1 or 2");
			Console.WriteLine("  -i p nn\tSet attenuation ramp increment, nn is the increment");
			Console.WriteLine("\t\t\tin db units. p is ramp phase 1 or 2");
			Console.WriteLine("  -g m\t\tStart a ramp, m is the mode:");
			Console.WriteLine("\t\t\t1 = once upwards, 2 = continuous upwards,");
			Console.WriteLine("\t\t\t5 = once down, 6 = continuous down,");
			Console.WriteLine("\t\t\t17 = bidirectional once, 18 = continuous bidirectional ramps,");
			Console.WriteLine("\t\t\t0 to stop the ramp");
			Console.WriteLine();
		}

		/// <summary>
		/// Maps STATUS_ERROR to its name and every other value to the text STATUS_OK; CheckAPISet
		/// calls it only for statuses that are not STATUS_OK.
		/// </summary>
		static string fnLDA_perror(int status)
		{
			var perr = "STATUS_OK";
			if (STATUS_ERROR == status) perr = "STATUS_ERROR";
			return perr;
		}

		/// <summary>
		/// Reports a non-OK status in hex without stopping, so Main carries on with later calls
		/// after a failure.
		/// </summary>
		static void CheckAPISet(int status)
		{
			if (status != STATUS_OK)
			{
				Console.WriteLine("*** Error: LDA API returned status = {0:X}, {1} ***", status, fnLDA_perror(status));
			}
		}

		/// <summary>
		/// Consumes arguments left to right: a command letter sets a flag and the state for its
		/// value, and the next argument is parsed into the matching field. Returns false after
		/// printing help on bad syntax, an unknown command or a command left without its value; an
		/// empty argument list returns true. int.Parse and float.Parse throw FormatException on
		/// non-numeric values, and this method does not catch it.
		/// </summary>
		static bool ParseCommandLine(string[] args)
		{
			int tempint;
			CommandState CmdState = CommandState.wantDash;

			//
			// Command line interface state machine
			//
			for (int index = 0; index < args.Length; index++)
			{
				// Lowercasing makes "-D" equal to "-d"; it also applies to addresses and numbers,
				// where digits and dots are unchanged.
				string s = args[index].ToLowerInvariant();
				switch (CmdState)
				{
					//
					// Top state of the machine, ready for next command. Set up next state
					// based on the command.
					//
					case CommandState.wantDash:
						//
						// Anticipate a new command from the command line.
						//
						if (s.Length == 0 || s[0] != '-')
						{
							Console.WriteLine();
							Console.WriteLine(" *** Error in command line syntax *** ");
							PrintHelp();
							return false;
						}

						// Strips the dash so only the command text is compared: "-w" becomes "w",
						// while a longer text such as "-ww" matches no command.
						s = s.Substring(1);
						//
						// New command, find the command and set up for the next state
						//

						if (s == "d")
						{
							// -d raises no flag itself; gbDeviceOpen is set only once the address
							// validates.
							CmdState = CommandState.wantDevIP;
						}
						else
							//
							// Work with idle time between changes
							//

							if (s == "w")   //  Idle time between ramps
							{
								gbWantSetIdle = true;
								CmdState = CommandState.wantIdle;
							}
							else
								//
								// Work with the ramp parameters.
								//
								if (s == "s")  //  Starting attenuation
								{
									gbWantSetAStart = true;
									CmdState = CommandState.wantAStart;
								}
								else
									if (s == "e")  // Stop attentuation
									{
										gbWantSetAStop = true;
										CmdState = CommandState.wantAStop;
									}
									else
										if (s == "t")  // Dwell time, use parameter to get the phase
										{
											// -t and -i take two values, a phase then a number, so
											// they pass through an extra phase state.
											CmdState = CommandState.wantDwellPhase;
										}
										else
											if (s == "i")  // Attenuation ramp increment, use parameter to get the phase
											{
												CmdState = CommandState.wantStepPhase;
											}
											else
												if (s == "a")  // Set Attenuation
												{
													gbWantSetAttenuation = true;
													CmdState = CommandState.wantAtten;
												}
												else
													if (s == "g")	//	Start, stop or reset the ramp
													{
														gbWantStartSweep = true;
														CmdState = CommandState.wantSweep;
													}
													else
														//
														// Actions
														//
														if (s == "y") // Save settings in non-volatile memory
														{
															// Flag-only commands return straight to wantDash
															// because they take no value.
															gbWantSaveSettings = true;
															CmdState = CommandState.wantDash;
														}
														else
															if (s == "b")  // Batch mode, set and return immediately
															{
																gbBatchMode = true;
																CmdState = CommandState.wantDash;
															}
															else
																if (s == "q")  // Quick Mode, no printouts
																{
																	gbQuietMode = true;
																	CmdState = CommandState.wantDash;
																}
																else
																	if (s == "r")
																	{
																		gbWantReadSettings = true;
																		CmdState = CommandState.wantDash;
																	}
																	else
																		if (s == "h")
																		{
																			gbWantSetHold = true;
																			CmdState = CommandState.wantHold;
																		}
																		else
																			if (s == "f")  // Set working frequency
																			{
																				gbWantSetWorkingFrequency = true;
																				CmdState = CommandState.wantWorkingFrequency;
																			}
																			else
																				if (s == "c")  //  Active Channel
																				{
																					gbWantChannel = true;
																					CmdState = CommandState.wantChannel;
																				}


						//
						// does not fit in any known category!
						//
						else
						{
							// Reached only when no command letter matched; this path prints help
							// without the syntax error banner.
							PrintHelp();
							return false;
						}
						break;
					//
					// Next command parameters collection, used for commands that have parameters in the next
					// argument on the command line.
					//


					case CommandState.wantDwellPhase:
						// Phase 1 selects the first-phase dwell and 2 the second. Any other number
						// returns to wantDash without consuming a value, so for "-t 3 500" the
						// next argument "500" is read as a command and fails the dash check.
						tempint = int.Parse(s);
						if (tempint == 1)
						{
							gbWantSetDwell = true;
							CmdState = CommandState.wantDwell;
							break;
						}
						if (tempint == 2)
						{
							gbWantSetDwell2 = true;
							CmdState = CommandState.wantDwell2;
							break;
						}
						//
						// does not fit in any known category!
						//
						CmdState = CommandState.wantDash;
						break;


					case CommandState.wantStepPhase:
						// Same phase selection as for -t, choosing between AStep and AStep2.
						tempint = int.Parse(s);
						if (tempint == 1)
						{
							gbWantSetAStep = true;
							CmdState = CommandState.wantAStep;
							break;
						}
						if (tempint == 2)
						{
							gbWantSetAStep2 = true;
							CmdState = CommandState.wantAStep2;
							break;
						}
						//
						// does not fit in any known category!
						//
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantIdle:
						IdleTime = int.Parse(s);
						CmdState = CommandState.wantDash;
						break;
					case CommandState.wantHold:
						HoldTime = int.Parse(s);
						CmdState = CommandState.wantDash;
						break;
					case CommandState.wantDevIP:
						// An invalid address is reported but does not stop parsing; Main later
						// stops because gbDeviceOpen stays false.
						deviceip = s;
						if (is_valid_ip(deviceip) == 1)
						{
							gbDeviceOpen = true;
						}
						else
						{
							Console.WriteLine("Invalid IP Address");
						}
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantChannel:
						Channel = int.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantAStart:
						// float.Parse uses the current culture, so which decimal separator is
						// accepted depends on system settings.
						AStart = float.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantAStop:
						AStop = float.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantDwell:
						Dwell = int.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantDwell2:
						Dwell2 = int.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantAStep:
						AStep = float.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantAStep2:
						AStep2 = float.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantAtten:
						Attenuation = float.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantWorkingFrequency:
						WorkingFrequency = float.Parse(s);
						CmdState = CommandState.wantDash;
						break;

					case CommandState.wantSweep:
						Sweep_mode = int.Parse(s);
						CmdState = CommandState.wantDash;
						break;


					default:
						break;
				}
			}
			// A command that expects a value at the end of the arguments, such as a trailing "-a",
			// leaves the machine outside wantDash and fails here.
			if (CmdState != CommandState.wantDash)
			{
				PrintHelp();
				return false;
			}
			return true;

		}

		[STAThread]
		static void Main(string[] args)
		{

			//
			// Parse the command line.
			//
			if (!ParseCommandLine(args))
				return;

			//
			// Init and open the library
			//

			LDATest.LDAEthWrapper.fnLDA_Init();

			if (!gbQuietMode)
			{
				Console.WriteLine("Lab Brick Multi Attenuator Demonstration Program");
			}

			LDATest.LDAEthWrapper.fnLDA_SetTestMode(false);
			// Without a valid -d address nothing else can run, so Main returns after printing
			// guidance.
			if (gbDeviceOpen == true)
			{
				// A return of 0 (STATUS_OK) is success; any other value ends the program before
				// anything is sent.
				if (LDATest.LDAEthWrapper.fnLDA_InitDevice(deviceip) == 0)
				{
					Console.WriteLine("Device Connection Success: {0}", deviceip);
				}
				else
				{
					Console.WriteLine("Device Connection Error: {0}", deviceip);
					return;
				}
			}
			else
			{
				Console.WriteLine("No valid IP address given, specify a valid address with -d <ipaddress>");
				return;
			}

			//
			// Get the model name and the serial number.
			//
			int status;
			int i, chan, numChannels;

			if (!gbQuietMode)
			{
				// Zeroing first means the decoded string ends in NULs that TrimEnd removes, even
				// when the name is shorter than the 32-byte buffer.
				Array.Clear(MyDeviceName, 0, MyDeviceName.Length);
				status = LDATest.LDAEthWrapper.fnLDA_GetModelName(deviceip, MyDeviceName);
				string modelName = Encoding.ASCII.GetString(MyDeviceName).TrimEnd('\0');
				Console.WriteLine("Device {0} is an {1}", deviceip, modelName);
			}
			if (!gbQuietMode)
			{
				// The serial number lands in the static field; a failed status is reported but the
				// number is printed anyway.
				status = LDATest.LDAEthWrapper.fnLDA_GetSerialNumber(deviceip, out SerialNumber);
				CheckAPISet(status);
				Console.WriteLine("Device has serial number {0}", SerialNumber);
			}
			//
			// Read the rest of the info
			// 
			status = LDATest.LDAEthWrapper.fnLDA_InitDevice(deviceip);
			// Reports the status of the second fnLDA_InitDevice call just above; unlike the first
			// call, a failure here does not stop the program.
			CheckAPISet(status);

			// Device information is printed only with -r and without -q.
			if (!gbQuietMode && gbWantReadSettings == true)
			{
				//
				//	Read the channel count.
				//
				status = LDATest.LDAEthWrapper.fnLDA_GetMaxChannels(deviceip, out numChannels);
				if (status == STATUS_OK)
				{
					if (numChannels == 1)
					{
						Console.WriteLine("Single Channel Device");
					}
					else
					{
						Console.WriteLine("Device has {0} Channels", numChannels);
					}
				}
				else
				{
					CheckAPISet(status);
				}
				Console.WriteLine("Attenuation Range:");
				status = LDATest.LDAEthWrapper.fnLDA_GetMinAttenuation(deviceip, out respdata);
				if (status == STATUS_OK)
				{
					// Device levels are in 0.05 dB units, so a reading of 1260 prints as 63.00 db.
					var minAtt = (float)(respdata * 0.05);
					Console.WriteLine("Minimum Attenuation = {0:F2} db", minAtt);
				}
				else
				{
					CheckAPISet(status);
				}
				status = LDATest.LDAEthWrapper.fnLDA_GetMaxAttenuation(deviceip, out respdata);
				if (status == STATUS_OK)
				{
					var maxAtt = (float)(respdata * 0.05);
					Console.WriteLine("Maximum Attenuation = {0:F2} db", maxAtt);
				}
				else
				{
					CheckAPISet(status);
				}
				Console.WriteLine("Working Frequency Range:");
				status = LDATest.LDAEthWrapper.fnLDA_GetMinWorkingFrequency(deviceip, out respdata);
				if (status == STATUS_OK)
				{
					// Frequencies come back in 0.1 MHz units, so 60000 prints as 6000.00 Mhz.
					var minFreq = (float)(respdata / 10.0);
					Console.WriteLine("Minimum Frequency = {0:F2} Mhz", minFreq);
				}
				else
				{
					CheckAPISet(status);
				}
				status = LDATest.LDAEthWrapper.fnLDA_GetMaxWorkingFrequency(deviceip, out respdata);
				if (status == STATUS_OK)
				{
					var maxFreq = (float)(respdata / 10.0);
					Console.WriteLine("Maximum Frequency = {0:F2} Mhz", maxFreq);
				}
				else
				{
					CheckAPISet(status);
				}
				// Loops over channels 0-based but selects them on the device as chan + 1; with one
				// channel no SetChannel call is sent.
				for (chan = 0; chan < numChannels; chan++)
				{
					if (numChannels > 1)
					{
						Console.WriteLine();
						Console.WriteLine("Parameters for device {0} channel {1}", deviceip, chan + 1);
						status = LDATest.LDAEthWrapper.fnLDA_SetChannel(deviceip, chan + 1);
						CheckAPISet(status);

					}
					status = LDATest.LDAEthWrapper.fnLDA_GetWorkingFrequency(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						float WorkingFrequencyToDisplay = (float)(respdata / 10.0);
						Console.WriteLine("Working Frequency = {0:F2} Mhz", WorkingFrequencyToDisplay);
					}
					else
					{
						CheckAPISet(status);
					}

					status = LDATest.LDAEthWrapper.fnLDA_GetAttenuation(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						// Dividing by 20.0 is the same scaling as the multiplication by 0.05 used
						// for the other levels.
						var atten = (float)(respdata / 20.0);
						Console.WriteLine("Attenuation = {0:F2} db", atten);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetRampStart(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						var rampStart = (float)(respdata * 0.05);
						Console.WriteLine("Ramp Start Level = {0:F2} db", rampStart);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetRampEnd(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						var rampEnd = (float)(respdata * 0.05);
						Console.WriteLine("Ramp End Level = {0:F2} db", rampEnd);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetAttenuationStep(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						var attenStep = (float)(respdata * 0.05);
						Console.WriteLine("First Phase Ramp Attenuation Step Size = {0:F2} db", attenStep);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetAttenuationStepTwo(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						var attenStep2 = (float)(respdata * 0.05);
						Console.WriteLine("Second Phase Ramp Attenuation Step Size = {0:F2} db", attenStep2);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetDwellTime(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						// Dwell, idle and hold times are printed as returned, in milliseconds,
						// with no scaling.
						Console.WriteLine("First Phase Ramp Dwell Time = {0} ms", respdata);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetDwellTimeTwo(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						Console.WriteLine("Second Phase Ramp Dwell Time = {0} ms", respdata);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetIdleTime(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						Console.WriteLine("Ramp Idle Time = {0} ms", respdata);
					}
					else
					{
						CheckAPISet(status);
					}
					status = LDATest.LDAEthWrapper.fnLDA_GetHoldTime(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						Console.WriteLine("Ramp Hold Time = {0} ms", respdata);
					}
					else
					{
						CheckAPISet(status);
					}
					Console.WriteLine();
				}
			}

			//
			// Now do the Teldenex attenuator specific work.
			//
			//

			if (!gbQuietMode)
			{
				Console.WriteLine("Setting the attenuator parameters..");

			}

			// The channel selection is sent before every other setting below.
			if (gbWantChannel)
			{
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the channel for device {0} to {1}", deviceip, Channel);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetChannel(deviceip, Channel);
				CheckAPISet(status);
			}


			// Set the attenuator value
			if (gbWantSetAttenuation)
			{
				// Conversion to 0.05 dB units truncates toward zero: 10.26 dB gives 205.2, sent as
				// 205, and the message prints 10.25 db because it shows the scaled value.
				ScaledAttenuation = (int)(Attenuation * 20);

				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the attenuation for channel {0} to {1:F2} db", Channel, ScaledAttenuation / 20.0);
				}

				status = LDATest.LDAEthWrapper.fnLDA_SetAttenuationQ(deviceip, ScaledAttenuation, Channel);
				CheckAPISet(status);
			}

			// Set the dwell time for the first phase
			if (gbWantSetDwell)
			{
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the first phase dwell time for device {0} to {1} ms", deviceip, Dwell);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetDwellTime(deviceip, Dwell);
				CheckAPISet(status);
			}

			//	set the ramp start value
			if (gbWantSetAStart)
			{
				// Same 0.05 dB scaling, so 63.0 becomes 1260; the message shows AStart as given
				// rather than the truncated value.
				ScaledStart = (int)(AStart * 20);
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the ramp start for device {0} to {1:F2} db", deviceip, AStart);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetRampStart(deviceip, ScaledStart);
				CheckAPISet(status);
			}
			//	Set the ramp end value
			if (gbWantSetAStop)
			{
				ScaledStop = (int)(AStop * 20);
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting ramp end for device {0} to {1:F2} db", deviceip, AStop);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetRampEnd(deviceip, ScaledStop);

				CheckAPISet(status);
			}

			//	Set the ramp attenuation step size
			if (gbWantSetAStep)
			{
				ScaledStep = (int)(AStep * 20);
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the first phase attenuation step for device {0} to {1:F2} db", deviceip, AStep);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetAttenuationStep(deviceip, ScaledStep);
				CheckAPISet(status);
			}

			//	Set the idle time between ramp changes
			if (gbWantSetIdle)
			{
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the idle time between ramps for device {0} to {1} ms", deviceip, IdleTime);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetIdleTime(deviceip, IdleTime);
				CheckAPISet(status);
			}


			//	Set the ramp attenuation step size for the second phase of a bidirectional ramp
			if (gbWantSetAStep2)
			{
				// Uses the same scaling as the first-phase step but goes through the separate
				// second-phase wrapper call.
				ScaledStep2 = (int)(AStep2 * 20);
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the second phase attenuation step for device {0} to {1:F2} db", deviceip, AStep2);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetAttenuationStepTwo(deviceip, ScaledStep2);
				CheckAPISet(status);
			}

			// Set the dwell time for the second phase
			if (gbWantSetDwell2)
			{
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the second phase dwell time for device {0} to {1} ms", deviceip, Dwell2);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetDwellTimeTwo(deviceip, Dwell2);
				CheckAPISet(status);
			}

			//	Set the hold time between ramp changes
			if (gbWantSetHold)
			{
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the hold time between ramp phases for device {0} to {1} ms", deviceip, HoldTime);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetHoldTime(deviceip, HoldTime);
				CheckAPISet(status);
			}

			//	Set the working frequency
			if (gbWantSetWorkingFrequency)
			{
				// Scaled to 0.1 MHz units and clamped to the device's reported minimum and
				// maximum: with a range of 100..60000, a request of 7000 MHz (70000) is lowered to
				// 60000. A negative reported bound or a failed read skips that clamp.
				var scaledFreq = (int)(WorkingFrequency * 10);

				status = LDATest.LDAEthWrapper.fnLDA_GetMinWorkingFrequency(deviceip, out respdata);
				if (status == STATUS_OK)
				{
					if (respdata >= 0 && scaledFreq < respdata)
					{
						if (!gbQuietMode)
						{
							Console.WriteLine("Working frequency for device {0} of {1:F2} Mhz too low", deviceip, WorkingFrequency);
						}
						scaledFreq = respdata;
					}
				}
				else
				{
					CheckAPISet(status);
				}
				status = LDATest.LDAEthWrapper.fnLDA_GetMaxWorkingFrequency(deviceip, out respdata);
				if (status == STATUS_OK)
				{
					if (respdata >= 0 && scaledFreq > respdata)
					{
						if (!gbQuietMode)
						{
							Console.WriteLine("Working frequency for device {0} of {1:F2} Mhz too high", deviceip, WorkingFrequency);
						}
						scaledFreq = respdata;
					}
				}
				else
				{
					CheckAPISet(status);
				}
				// The printed value reflects any clamping, unlike the too-low or too-high
				// messages, which show the requested frequency.
				var setworkingfreq = (float)(scaledFreq / 10.0);
				if (!gbQuietMode)
				{
					Console.WriteLine("Setting the working frequency for device {0} channel {1} to {2:F2} Mhz", deviceip,Channel, setworkingfreq);
				}
				status = LDATest.LDAEthWrapper.fnLDA_SetWorkingFrequency(deviceip, scaledFreq);
				CheckAPISet(status);
			}



			//	Save the current settings in memory, useful for making the attenuator
			//	start up in the same state as when it shut down.
			if (gbWantSaveSettings)
			{
				if (!gbQuietMode)
				{
					Console.WriteLine("Saving the settings for device {0}", deviceip);
				}
				// Sent after all the settings above and before any ramp command below.
				status = LDATest.LDAEthWrapper.fnLDA_SaveSettings(deviceip);
				CheckAPISet(status);
			}

			//	Start the attenuation ramp based on chosen mode.
			//
			//	0 = stop, bit 1 = single shot (otherwise continuous), bit 4 = downwards,
			//	bit 16 = bidirectional.
			//
			if (gbWantStartSweep)
			{
				// Mode 0 only stops the ramp; no direction, mode or bidirectional settings are
				// sent.
				if (Sweep_mode == 0)
				{
					if (!gbQuietMode)
					{
						Console.WriteLine("Stopping the Attenuation Ramp");
					}
					status = LDATest.LDAEthWrapper.fnLDA_StartRamp(deviceip, false);
					CheckAPISet(status);
				}
				else
				{
					// Reused for each of the three ramp flags below, each derived from one bit of
					// Sweep_mode.
					bool tempBool;
					//  Set up the direction of the Ramp, up or down
					if ((Sweep_mode & CL_SWP_DIRECTION) != 0)
					{
						// Direction bit 0x4 set is sent as false and clear as true, so mode 1
						// sends true and mode 5 sends false.
						tempBool = false;
					}
					else
					{
						tempBool = true;
					}
					status = LDATest.LDAEthWrapper.fnLDA_SetRampDirection(deviceip, tempBool);
					CheckAPISet(status);

					//  Read the ramp continuous mode from the request.
					if ((Sweep_mode & CL_SWP_ONCE) != 0)
					{
						// Bit 0x1 set is sent as false for a single ramp; any mode without it,
						// such as 2, 6 or 18, is sent as true.
						tempBool = false;
					}
					else
					{
						tempBool = true;
					}
					status = LDATest.LDAEthWrapper.fnLDA_SetRampMode(deviceip, tempBool);
					CheckAPISet(status);


					//  Read the ramp bidirectional mode from the request.
					if ((Sweep_mode & CL_SWP_BIDIRECTIONALLY) != 0)
					{
						tempBool = true;
					}
					else
					{
						tempBool = false;
					}
					// Printed even in quiet mode, as 1 or 0 for the bidirectional flag.
					Console.WriteLine("Bidirection mode set to {0:X}", tempBool ? 1 : 0);
					status = LDATest.LDAEthWrapper.fnLDA_SetRampBidirectional(deviceip, tempBool);
					CheckAPISet(status);
					if (!gbQuietMode)
					{
						Console.WriteLine("Starting an attenuation ramp for device {0}", deviceip);
					}
					// The ramp is started only after direction, mode and bidirectional flags have
					// all been sent.
					status = LDATest.LDAEthWrapper.fnLDA_StartRamp(deviceip, true);
					CheckAPISet(status);
				}
			}
			//
			//	In non batch mode read attenuator value 400 times and then close connection.
			//	In batch mode just close
			//
			if (gbBatchMode == false)
			{
				// Polls 400 times with a 100 ms sleep, roughly 40 seconds plus call time, printing
				// each channel's attenuation; this output is not suppressed by -q.
				for (i = 0; i < 400; i++)
				{
					int channelCount = 0;
					status = LDATest.LDAEthWrapper.fnLDA_GetMaxChannels(deviceip, out respdata);
					if (status == STATUS_OK)
					{
						channelCount = respdata;
					}
					else
					{
						CheckAPISet(status);
					}
					// A failed read leaves channelCount at 0 and an out-of-range value exceeds 64;
					// both fall back to one channel with no SetChannel call.
					if (channelCount <= 0 || channelCount > MAXDEVICES) { channelCount = 1; }
					for (chan = 1; chan <= channelCount; chan++)
					{
						if (channelCount > 1)
						{
							status = LDATest.LDAEthWrapper.fnLDA_SetChannel(deviceip, chan);
							CheckAPISet(status);
						}
						status = LDATest.LDAEthWrapper.fnLDA_GetAttenuation(deviceip, out respdata);
						if (status == STATUS_OK)
						{
							var atten = (float)(respdata / 20.0);
							Console.WriteLine("Attenuation = {0:F2} db for device {1}, channel {2}", atten, deviceip, chan);
						}
						else
						{
							CheckAPISet(status);
						}
					}
					Console.WriteLine();
					System.Threading.Thread.Sleep(100);
				}
			}

			//
			// Close the device
			//
			status = LDATest.LDAEthWrapper.fnLDA_CloseDevice(deviceip);
			// Reports the close status; the device is closed in both batch and polling modes, but
			// not on the early returns after a failed first InitDevice.
			CheckAPISet(status);
		}
	}
}
