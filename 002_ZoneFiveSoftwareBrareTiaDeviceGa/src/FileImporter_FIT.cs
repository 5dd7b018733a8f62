/*
 * Imports a FIT file into the application's logbook as activities. The private Import reads every
 * record through FitFileReader, then walks them in order: laps and the pool lengths that come
 * before each lap are gathered, and each session record closes the group of records since the
 * previous session and hands it to ProcessRecords. Records after the last session are processed
 * the same way at the end. ProcessRecords builds the activity from the session summary, the laps
 * and pool lengths, the per-second samples and the timer events, then writes custom data fields.
 * Weight-scale records go to the athlete's dated info entries. Instance fields carry the monitor,
 * results, categories and first timer start from Import into ProcessRecords, so Import must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Fitness.CustomData;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Visuals;
using ZoneFiveSoftware.Common.Visuals.Fitness;
using ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI
{
	class FileImporter_FIT : IFileImporter
	{
		/// <summary>
		/// Replaced by the logbook's activity categories when a logbook exists; otherwise it stays
		/// empty and SetActivityCategory never finds a match.
		/// </summary>
		private IEnumerable<IActivityCategory> categories = new List<IActivityCategory>();
		/// <summary>
		/// Maps a sport to category name prefixes for SetActivityCategory; it is rebuilt on every
		/// Import, so only the three sports added there get a category.
		/// </summary>
		private IDictionary<FitFileData.SportType, string[]> sportCategoryLookup = new Dictionary<FitFileData.SportType, string[]>();
		/// <summary>
		/// Time of the first timer START event in the activity being built; reset by Import and
		/// again by ProcessRecords so one activity's value never leaks into the next.
		/// </summary>
		private DateTime firstTimerStart = DateTime.MinValue;

		#region IFileImporter Members

		public Guid Id
		{
			// A new Guid object is built on each call, but its value is always the same, so the
			// importer keeps one identity.
			get { return new Guid("a464a063-dcb4-4eb4-8a59-778b9e4e1e1d"); }
		}

		public string Name
		{
			get { return "Garmin FIT file"; }
		}

		public string FileExtension
		{
			get { return "fit"; }
		}

		#endregion

		#region IDataImporter Members

		public System.Drawing.Image Image
		{
			get { return Properties.Resources.Image_24_FileGarmin; }
		}

		/// <summary>
		/// Both public overloads differ only in how the FitFileReader is built; all parsing and
		/// activity building happens in the private Import.
		/// </summary>
		public bool Import(string configuration, IJobMonitor monitor, IImportResults importResults)
		{
			FitFileReader reader = new FitFileReader(configuration);
			return Import(reader, monitor, importResults);
		}

		public bool Import(Stream stream, IJobMonitor monitor, IImportResults importResults)
		{
			FitFileReader reader = new FitFileReader(stream);
			return Import(reader, monitor, importResults);
		}

		#endregion
		/// <summary>
		/// Fixed ids for the custom data fields; FindFieldDefinition looks them up first, so each
		/// field is created in the logbook once and reused by later imports.
		/// </summary>
		private static Guid TrainingEffectFieldId = new Guid("ab32b8ce-30e2-4795-a21b-51c7c481f8f5");
		private static Guid ActivityRecoveryHRFieldId = new Guid("8afa9751-2842-43a5-984f-41998cf9aa86");
		private static Guid ActivityRecoveryHRDecreaseFieldId = new Guid("517a29f4-3e6b-403e-94b3-aa7198b300ab");
		private static Guid AthleteRecoveryHRDecreaseFieldId = new Guid("ebf46daa-1640-4da3-b25a-b70b212814af");

		/// <summary>
		/// Copied from the reader after Read; in ProcessRecords it lets the next sample with a new
		/// timestamp end a timer pause.
		/// </summary>
		private bool isMagellan;
		private IJobMonitor monitor;
		private IImportResults importResults;

		/// <summary>
		/// Returns true once all records are handled; exceptions from reading or building are not
		/// caught here and reach the caller.
		/// </summary>
		private bool Import(FitFileReader reader, IJobMonitor monitor, IImportResults importResults)
		{
			this.firstTimerStart = DateTime.MinValue;
			this.monitor = monitor;
			this.importResults = importResults;

			// Setup sport activity lookups
			this.sportCategoryLookup = new Dictionary<FitFileData.SportType, string[]>();
			// Each array is tried in order as a case-insensitive prefix of category names, so the
			// first entry wins over the second.
			this.sportCategoryLookup.Add(FitFileData.SportType.RUNNING, new string[] { "Running", "Run" });
			this.sportCategoryLookup.Add(FitFileData.SportType.CYCLING, new string[] { "Cycling", "Bike" });
			this.sportCategoryLookup.Add(FitFileData.SportType.SWIMMING, new string[] { "Swimmin", "Swim" });

			// Get logbook and watch for sports
			ILogbook logbook = Plugin.Instance.Application.Logbook;
			if (logbook != null)
				this.categories = logbook.ActivityCategories;
			
			// Read file
			FitFileData fitFile = reader.Read();
			isMagellan = reader.isMagellan;
			// Organize file data into activities
			// An activity consists of several laps, and usually there are several records associated with each lap
			SessionData currentSessionData = null;
			// Index of the first record in the current group, the one just after the previous
			// session record.
			int startLapIndex = 0;
			IList<LapData> currentLaps = new List<LapData>();
			IList<WeightScaleData> weightData = new List<WeightScaleData>();
			IList<PoolLengthData> currentPoolLengths = new List<PoolLengthData>();
			// Each lap maps to the pool lengths read after the previous lap and before it.
			// Example: records P1, P2, lap A, P3, lap B give A → {P1, P2} and B → {P3}.
			IDictionary<LapData, IList<PoolLengthData>> lapPoolLengths = new Dictionary<LapData, IList<PoolLengthData>>();
			DateTime currentPoolStart = DateTime.MinValue;
			TimeSpan currentPoolSpan = TimeSpan.Zero;
			for (int i = 0; i < fitFile.Records.Count; i++)
			{
				IDataRecord record = fitFile.Records[i];
				// Activity records carry nothing this importer uses.
				if (record is ActivityData)
					continue;
				else if (record is SessionData)
				{
					currentSessionData = record as SessionData;
					// The group ends just before this session. When two sessions are adjacent,
					// endLapIndex is below startLapIndex and no activity is created for the empty
					// group.
					int endLapIndex = i - 1;
					if (endLapIndex >= startLapIndex)
					{
						// The session handed in is the one that closes the group, so its summary
						// describes the laps and samples read before it.
						ProcessRecords(currentSessionData, currentLaps, lapPoolLengths, fitFile.Records, startLapIndex, endLapIndex);
					}
					// Fresh collections for the next group; pool lengths not yet attached to a lap
					// when a session arrives are dropped here.
					startLapIndex = i + 1;
					currentLaps = new List<LapData>();
					currentPoolLengths = new List<PoolLengthData>();
					lapPoolLengths = new Dictionary<LapData, IList<PoolLengthData>>();
				}
				else if (record is LapData)
				{
					LapData lapData = record as LapData;
					// The lap takes the current list and a new list is started, so each lap owns
					// only the lengths read since the previous lap.
					lapPoolLengths.Add(lapData, currentPoolLengths);
					currentLaps.Add(lapData);
					currentPoolLengths = new List<PoolLengthData>();
				}
				else if (record is WeightScaleData)
				{
					// Weight records are collected across all sessions and applied once after the
					// loop.
					weightData.Add(record as WeightScaleData);
				}
				else if (record is PoolLengthData)
				{
					PoolLengthData poolLength = record as PoolLengthData;
					if (currentPoolStart == DateTime.MinValue)
						currentPoolStart = poolLength.StartTime;
					currentPoolSpan = currentPoolSpan.Add(poolLength.TotalTimerTime);
					currentPoolStart.Add(currentPoolSpan);
					// Kept until the next lap record, which takes ownership of this list.
					currentPoolLengths.Add(poolLength);
				}
			}

			// Add weight data
			if (logbook != null)
			{
				foreach (WeightScaleData weightDatum in weightData)
				{
					// EntryForDate is keyed by the timestamp, so records without one are skipped.
					if (weightDatum.Timestamp != DateTime.MinValue)
					{
						// Weight and body fat each have their own try block, so a failure writing
						// one is swallowed and does not stop the other or the remaining records.
						try
						{
							// NaN marks a value the scale did not report.
							if (!Double.IsNaN(weightDatum.WeightKilograms))
								logbook.Athlete.InfoEntries.EntryForDate(weightDatum.Timestamp).WeightKilograms = (float)weightDatum.WeightKilograms;
						}
						catch (Exception)
						{ }
						try
						{
							if (!Double.IsNaN(weightDatum.BodyFatPercentage))
								logbook.Athlete.InfoEntries.EntryForDate(weightDatum.Timestamp).BodyFatPercentage = (float)weightDatum.BodyFatPercentage;
						}
						catch (Exception)
						{ }
					}
				}
			}

			// Process remaining records
			if (startLapIndex < fitFile.Records.Count && currentLaps.Count > 0 && currentSessionData != null)
			{
				// Records after the last session record are processed with that last session's
				// summary, and only if they include at least one lap.
				ProcessRecords(currentSessionData, currentLaps, lapPoolLengths, fitFile.Records, startLapIndex, fitFile.Records.Count - 1);
			}
			return true;
		}

		/// <summary>
		/// Builds one activity from the session summary, the laps with their pool-length lists, and
		/// the records from firstRecord to lastRecord inclusive.
		/// </summary>
		private void ProcessRecords(SessionData session, IList<LapData> laps, IDictionary<LapData, IList<PoolLengthData>> lapPoolLengths, IList<IDataRecord> records, 
			int firstRecord, int lastRecord)
		{
			// Create activity
			IActivity activity = this.importResults.AddActivity(session.StartTime);
			this.firstTimerStart = DateTime.MinValue;
			activity.HasStartTime = true;

			double recoveryHR = double.NaN;
			// Swimming and transition sessions skip cadence and elevation change, both from the
			// session and from each lap.
			bool isSwimSport = session.SportType == FitFileData.SportType.SWIMMING;
			bool isTransition = session.SportType == FitFileData.SportType.TRANSITION;
			FitFileData.SportType sport = session.SportType;

			// Lookup the ActivityCategory
			SetActivityCategory(categories, sport, activity);

			// Activate tracks - set default values
			activity.DistanceMetersTrack = new DistanceDataTrack2();
			activity.ElevationMetersTrack = new NumericTimeDataSeries2();
			activity.GPSRoute = new GPSRoute2();
			activity.HeartRatePerMinuteTrack = new NumericTimeDataSeries2();
			activity.CadencePerMinuteTrack = new NumericTimeDataSeries2();
			activity.PowerWattsTrack = new NumericTimeDataSeries2();
			activity.TemperatureCelsiusTrack = new NumericTimeDataSeries2();
			activity.VerticalOscillationMillimetersTrack = new NumericTimeDataSeries2();
			activity.GroundContactTimeMillisecondsTrack = new NumericTimeDataSeries2();
			activity.LeftPowerPercentTrack = new NumericTimeDataSeries2();
			activity.TotalHemoglobinConcentrationTrack = new NumericTimeDataSeries2();
            activity.SaturatedHemoglobinPercentTrack = new NumericTimeDataSeries2();

			// Stays true only if no pool length and no sample is added to any track; then the
			// activity relies on the summary values entered below.
			bool useEnteredData = true;

			// Add session "laps" which hold summary data
			activity.TotalTimeEntered = activity.TotalTimeEntered.Add(session.TotalTimerTime);
			activity.TotalDistanceMetersEntered += (float)session.DistanceMeters;
			activity.TotalCalories += session.Calories;
			activity.TotalAscendMetersEntered += (float)session.AscendMeters;
			activity.TotalDescendMetersEntered -= (float)session.DescendMeters;
			if (!Single.IsNaN(session.AvgHeartRateBpm)) activity.AverageHeartRatePerMinuteEntered = session.AvgHeartRateBpm;
			if (!Single.IsNaN(session.MaxHeartRateBpm)) activity.MaximumHeartRatePerMinuteEntered = Math.Max(activity.MaximumHeartRatePerMinuteEntered, session.MaxHeartRateBpm);

			if (!isSwimSport && !isTransition)
			{
				if (!Single.IsNaN(session.AvgCadenceRpm)) activity.AverageCadencePerMinuteEntered = session.AvgCadenceRpm;
				if (!Single.IsNaN(session.MaxCadenceRpm)) activity.MaximumCadencePerMinuteEntered = Math.Max(activity.MaximumCadencePerMinuteEntered, session.MaxCadenceRpm);
			}
			if (!Single.IsNaN(session.MaxPowerWatts)) activity.MaximumPowerWattsEntered = Math.Max(activity.MaximumPowerWattsEntered, session.MaxPowerWatts);
			if (!Single.IsNaN(session.AvgPowerWatts)) activity.AveragePowerWattsEntered = session.AvgPowerWatts;

			// Running total of lap distances, used to place a distance marker at the end of each
			// lap.
			float curDistanceMeters = 0;
			float lastDistanceMark = -1;
			DateTime lengthStartTime = DateTime.MinValue;
			double poolDistance = 0;
			for (int i = 0; i < laps.Count; i++)
			{
				LapData lap = laps[i];
				// Set once, from the first lap that has pool lengths; after that the loop below
				// advances it one length at a time.
				if (lengthStartTime == DateTime.MinValue && lapPoolLengths.ContainsKey(lap) && lapPoolLengths[lap].Count > 0)
				{
					lengthStartTime = lapPoolLengths[lap][0].StartTime;
				}

				// Laps start time can be zero which results in invalid date-time so skip
				if (lap.StartTime == DateTime.MinValue)
					continue;

				// Laps with a start time are added with their timer time; any intensity other than
				// ACTIVE marks the lap as rest.
				ILapInfo lapInfo = activity.Laps.Add(lap.StartTime, lap.TotalTimerTime);
				lapInfo.TotalDistanceMeters = (float)lap.DistanceMeters;
				lapInfo.TotalCalories = lap.Calories;
				lapInfo.Rest = lap.Intensity != FitFileData.LapIntensity.ACTIVE;
				if (!float.IsNaN(lap.AvgHeartRateBpm))
					lapInfo.AverageHeartRatePerMinute = lap.AvgHeartRateBpm;
				if (!isSwimSport && !isTransition)
				{
					// Net elevation change is ascent minus descent, e.g. 120 m up and 80 m down
					// gives 40.
					lapInfo.ElevationChangeMeters = (float)(lap.AscendMeters - lap.DescendMeters);
					if (!Single.IsNaN(lap.AvgCadenceRpm))
						lapInfo.AverageCadencePerMinute = lap.AvgCadenceRpm;
				}
				if (!float.IsNaN(lap.AvgPowerWatts))
					lapInfo.AveragePowerWatts = lap.AvgPowerWatts;

				// A marker is added after every lap but the last, and not when the total has not
				// moved. Example: laps of 1000, 0 and 500 m give one marker at 1000; the zero lap
				// repeats 1000 and the last lap adds none.
				curDistanceMeters += lapInfo.TotalDistanceMeters;
				if (i < laps.Count - 1 && curDistanceMeters != lastDistanceMark)
					activity.DistanceMarkersMeters.Add(curDistanceMeters);
				lastDistanceMark = curDistanceMeters;

				if (lapPoolLengths.ContainsKey(lap) && lapPoolLengths[lap].Count > 0)
				{
					IList<PoolLengthData> poolLengths = lapPoolLengths[lap];
					TimeSpan poolLengthTotalTime = TimeSpan.Zero;
					foreach (PoolLengthData poolLength in poolLengths)
						poolLengthTotalTime = poolLengthTotalTime.Add(poolLength.TotalTimerTime);
					if (poolLengthTotalTime.TotalSeconds > 0)
					{
						// Stretches the lengths' timer times to fill the lap's timer time.
						// Example: a 120 s lap with lengths of 50 s and 50 s gives 1.2, so the
						// lengths end at start + 60 s and start + 120 s.
						double poolLengthMultiplier = lap.TotalTimerTime.TotalSeconds / poolLengthTotalTime.TotalSeconds;
						double poolRelativeTimerTime = 0;
						DateTime poolRelativeStartTime = poolLengths[0].StartTime;
						// When the first length has no start time, the lap start is used instead.
						if (poolRelativeStartTime == DateTime.MinValue) poolRelativeStartTime = lap.StartTime;
						for (int j = 0; j < poolLengths.Count; j++)
						{
							PoolLengthData poolLength = poolLengths[j];
							// Any pool length counts as recorded data, so the entered summary
							// values are not used.
							useEnteredData = false;
							poolRelativeTimerTime += poolLength.TotalTimerTime.TotalSeconds;
							double timeAdjustment = Math.Round(poolRelativeTimerTime * poolLengthMultiplier, 0);
							DateTime lengthEndTime = poolRelativeStartTime.AddSeconds(timeAdjustment);
							if (poolLength.TotalElapsedTime.TotalSeconds > 0)
							{
								// Strokes per minute from strokes over elapsed time, e.g. 20
								// strokes in 40 s gives 30; the same value at the length's start
								// and end makes a flat step in the cadence track.
								float spm = (float)(poolLength.NumStrokes / poolLength.TotalElapsedTime.TotalSeconds * 60);
								activity.CadencePerMinuteTrack.Add(lengthStartTime, spm);
								activity.CadencePerMinuteTrack.Add(lengthEndTime, spm);
							}
							IPoolLengthInfo poolLengthInfo = lapInfo.PoolLengths.Add(poolLength.StartTime, poolLength.TotalTimerTime);
							poolLengthInfo.StrokeCount = poolLength.NumStrokes;
							// FIT stroke types map one to one; any other value becomes
							// Unspecified.
							switch (poolLength.StrokeType)
							{
								case FitFileData.StrokeTypes.FREESTYLE:
									poolLengthInfo.StrokeType = SwimStroke.Type.Freestyle;
									break;
								case FitFileData.StrokeTypes.BACKSTROKE:
									poolLengthInfo.StrokeType = SwimStroke.Type.Backstroke;
									break;
								case FitFileData.StrokeTypes.BREASTSTROKE:
									poolLengthInfo.StrokeType = SwimStroke.Type.Breaststroke;
									break;
								case FitFileData.StrokeTypes.BUTTERFLY:
									poolLengthInfo.StrokeType = SwimStroke.Type.Butterfly;
									break;
								case FitFileData.StrokeTypes.DRILLS:
									poolLengthInfo.StrokeType = SwimStroke.Type.Drill;
									break;
								case FitFileData.StrokeTypes.MIXED:
									poolLengthInfo.StrokeType = SwimStroke.Type.Mixed;
									break;
								default:
									poolLengthInfo.StrokeType = SwimStroke.Type.Unspecified;
									break;
							}
							// Lengths with no strokes keep zero distance unless they are drills.
							// The session pool length is divided by 100, e.g. 2500 gives 25.
							poolLengthInfo.TotalDistanceMeters = 0;
							// For most strokes set the distance to zero.
							// For drills where StrokeCount is zero, set the distance to the pool length. 
							if (poolLengthInfo.StrokeCount > 0 || poolLengthInfo.StrokeType == SwimStroke.Type.Drill)
								poolLengthInfo.TotalDistanceMeters = (float)session.PoolLength / 100;
							poolLengthInfo.DistanceUnits = session.PoolLengthUnits;
							// Also enter into distance track
							activity.DistanceMetersTrack.Add(lengthStartTime, (float)poolDistance);
							activity.DistanceMetersTrack.Add(lengthEndTime, (float)(poolDistance + poolLengthInfo.TotalDistanceMeters));
							poolDistance += poolLengthInfo.TotalDistanceMeters;
							lengthStartTime = lengthEndTime.AddSeconds(1);
						}
					}
				}
			}
			// Add raw data records
			DateTime lastPauseStart = DateTime.MinValue;
			// Timestamp of the previous sample record, reused when a record has none and used to
			// drop samples that go back in time.
			DateTime lastTimestamp = DateTime.MinValue;
			for (int i = firstRecord; i <= lastRecord; i++)
			{
				IDataRecord record = records[i];
				if (record is RecordData)
				{
					RecordData recordData = (RecordData)record;
					// A record with no timestamp takes the previous one; if there is no previous
					// one either, its samples are skipped below.
					DateTime timestamp = (recordData.Timestamp != DateTime.MinValue) ? recordData.Timestamp : lastTimestamp;
					// For Magellan files a pause ends at the first sample with a different
					// timestamp instead of at a timer START event; a pause is kept only if longer
					// than one second.
					if (timestamp != DateTime.MinValue && isMagellan && lastPauseStart != DateTime.MinValue && timestamp != lastPauseStart)
					{
						if (timestamp > lastPauseStart.AddSeconds(1))
							activity.TimerPauses.Add(new ValueRange<DateTime>(lastPauseStart, timestamp));
						lastPauseStart = DateTime.MinValue;
					}

					// While a pause is open, samples are dropped; lastTimestamp is still updated
					// below.
					if (lastPauseStart == DateTime.MinValue)
					{
						// Samples earlier than the previous one are dropped, while an equal
						// timestamp is accepted.
						if (lastTimestamp == DateTime.MinValue || timestamp >= lastTimestamp)
						{
							// While timestamp != lastTimestamp would be good here, that causes problems with CoreObjects. 
							// With some other devices (such as Lifetiming) recordData.Timestamp might be DateTime.MinValue
							if (timestamp != DateTime.MinValue)
							{
								//add distance track
								if (!Double.IsNaN(recordData.DistanceMeters))
								{
									float distanceMeters = (float)recordData.DistanceMeters;
									// Data track requires that elements be entered in order and do not allow duplicate timestamps
									if (activity.DistanceMetersTrack.Count == 0 || distanceMeters >= activity.DistanceMetersTrack[activity.DistanceMetersTrack.Count - 1].Value)
									{
										useEnteredData = false;
										// When the first distance is above zero, a zero point at
										// the session start is added first so the track begins at
										// 0.
										if (distanceMeters != 0 && activity.DistanceMetersTrack.Count == 0)
											activity.DistanceMetersTrack.Add(session.StartTime, 0);
										activity.DistanceMetersTrack.Add(timestamp, distanceMeters);
									}
								}

								// Add gps
								if (recordData.Location != null)
								{
									// Altitude goes into the GPS point when there is a location,
									// with NaN if none was recorded; only without a location does
									// it feed the separate elevation track.
									float elevationMeters = float.NaN;
									if (!double.IsNaN(recordData.AltitudeMeters))
										elevationMeters = (float)recordData.AltitudeMeters;
									activity.GPSRoute.Add(timestamp, new GPSPoint(recordData.Location.LatitudeDegrees, recordData.Location.LongitudeDegrees, elevationMeters));
									useEnteredData = false;
								}
								else if (!double.IsNaN(recordData.AltitudeMeters))
								{
									useEnteredData = false;
									activity.ElevationMetersTrack.Add(timestamp, (float)recordData.AltitudeMeters);
								}

								// Add HR
								if (!float.IsNaN(recordData.HeartRateBpm))
								{
									useEnteredData = false;
									activity.HeartRatePerMinuteTrack.Add(timestamp, recordData.HeartRateBpm);
								}

								// Add Cadence
								if (!float.IsNaN(recordData.CadenceRpm))
								{
									useEnteredData = false;
									activity.CadencePerMinuteTrack.Add(timestamp, recordData.CadenceRpm);
								}

								// Add Power
								if (!float.IsNaN(recordData.PowerWatts))
								{
									useEnteredData = false;
									activity.PowerWattsTrack.Add(timestamp, recordData.PowerWatts);
								}

								// Add Temperature
								if (!float.IsNaN(recordData.TemperatureCelsuis))
								{
									useEnteredData = false;
									activity.TemperatureCelsiusTrack.Add(timestamp, recordData.TemperatureCelsuis);
								}

								// Add VerticalOscillation
								if (!float.IsNaN(recordData.VerticalOscillationMillimeters))
								{
									useEnteredData = false;
									activity.VerticalOscillationMillimetersTrack.Add(timestamp, recordData.VerticalOscillationMillimeters);
								}

								// Add GroundContactTime
								if (!float.IsNaN(recordData.GroundContactTimeMilliseconds))
								{
									useEnteredData = false;
									activity.GroundContactTimeMillisecondsTrack.Add(timestamp, recordData.GroundContactTimeMilliseconds);
								}

								// Add Left Power %
								if (!float.IsNaN(recordData.LeftPowerPercent))
								{
									useEnteredData = false;
									activity.LeftPowerPercentTrack.Add(timestamp, recordData.LeftPowerPercent);
								}

								// Add Total Hemoglobin Concentration
								if (!float.IsNaN(recordData.TotalHemoglobinConcentration) && recordData.TotalHemoglobinConcentration != 0)
								{
									useEnteredData = false;
									activity.TotalHemoglobinConcentrationTrack.Add(timestamp, recordData.TotalHemoglobinConcentration);
								}

								// Add Saturated Hemoglobin %
								if (!float.IsNaN(recordData.SaturatedHemoglobinPercent) && recordData.SaturatedHemoglobinPercent != 0)
								{
									useEnteredData = false;
									activity.SaturatedHemoglobinPercentTrack.Add(timestamp, recordData.SaturatedHemoglobinPercent);
								}
							}
						}
					}

					// Updated even when the sample was dropped, so later samples are still
					// compared with this time.
					lastTimestamp = timestamp;
				}
				else if (record is EventData)
				{
					EventData eventData = (EventData)record;

					switch (eventData.Event)
					{
						// A STOP or STOP_ALL opens a pause at the event time, and the next START
						// closes it if it lasted more than one second. Example: STOP at 10:00:00
						// and START at 10:05:00 give a five-minute pause.
						case FitFileData.Events.TIMER:
							if (eventData.EventType == FitFileData.EventTypes.START)
							{
								// Only the first START in the activity is kept for the check after
								// this loop.
								if (firstTimerStart == DateTime.MinValue)
									firstTimerStart = eventData.Timestamp;
								if (lastPauseStart != DateTime.MinValue && eventData.Timestamp > lastPauseStart.AddSeconds(1))
									activity.TimerPauses.Add(new ValueRange<DateTime>(lastPauseStart, eventData.Timestamp));
								lastPauseStart = DateTime.MinValue;
							}
							else if ((eventData.EventType == FitFileData.EventTypes.STOP) || (eventData.EventType == FitFileData.EventTypes.STOP_ALL))
							{
								lastPauseStart = eventData.Timestamp;
							}
							continue;

						case FitFileData.Events.RECOVERY_HR:
							if (eventData.Data.HasValue)
							{
								// When several events carry a recovery heart rate, the last one
								// read wins.
								recoveryHR = eventData.Data.Value;
							}
							continue;
					}
				}
			}

			// When the first timer start is more than one second after the activity start, a pause
			// range between the two times and a zero distance point at the first timer start are
			// added.
			if (firstTimerStart != DateTime.MinValue && firstTimerStart > activity.StartTime.AddSeconds(1))
			{
				activity.TimerPauses.Add(new ValueRange<DateTime>(firstTimerStart, activity.StartTime));
				activity.DistanceMetersTrack.Add(firstTimerStart, 0);
			}

			// With any pool length present, the total time is replaced by the sum of the times of
			// lengths with strokes. Example: a 40 s length with 20 strokes and a 60 s drill with
			// none give 40 s.
			bool hasPools = false;
			// Override activity total duration if we have pool data.
			// Garmin doesn't have any other way of detecting work-out length if no gps/distance is recorded. 
			TimeSpan poolTotalTime = TimeSpan.Zero;
			foreach (ILapInfo lapInfo in activity.Laps)
			{
				foreach (IPoolLengthInfo poolInfo in lapInfo.PoolLengths)
				{
					hasPools = true;
					if (poolInfo.StrokeCount > 0)
						poolTotalTime += poolInfo.TotalTime;
				}
			}
			if (hasPools)
			{
				activity.TotalTimeEntered = poolTotalTime;
			}
			// Tracks that got no samples are set to null so the activity reports no data for them.
			if (activity.DistanceMetersTrack.Count == 0)
				activity.DistanceMetersTrack = null;
			if (activity.ElevationMetersTrack.Count == 0)
				activity.ElevationMetersTrack = null;
			if (activity.GPSRoute.Count == 0)
				activity.GPSRoute = null;
			if (activity.HeartRatePerMinuteTrack.Count == 0)
				activity.HeartRatePerMinuteTrack = null;
			if (activity.CadencePerMinuteTrack.Count == 0)
				activity.CadencePerMinuteTrack = null;
			if (activity.PowerWattsTrack.Count == 0)
				activity.PowerWattsTrack = null;
			if (activity.TemperatureCelsiusTrack.Count == 0)
				activity.TemperatureCelsiusTrack = null;
			if (activity.VerticalOscillationMillimetersTrack.Count == 0)
				activity.VerticalOscillationMillimetersTrack = null;
			if (activity.GroundContactTimeMillisecondsTrack.Count == 0)
				activity.GroundContactTimeMillisecondsTrack = null;
			if (activity.LeftPowerPercentTrack.Count == 0)
				activity.LeftPowerPercentTrack = null;
			if (activity.TotalHemoglobinConcentrationTrack.Count == 0)
				activity.TotalHemoglobinConcentrationTrack = null;
			if (activity.SaturatedHemoglobinPercentTrack.Count == 0)
				activity.SaturatedHemoglobinPercentTrack = null;

			activity.UseEnteredData = useEnteredData;

			// Activity Custom Data Fields
			ILogbook logbook = Plugin.Instance.Application.Logbook;
			if (logbook != null)
			{
				if (!float.IsNaN(session.TrainingEffect))
				{
					ICustomDataFieldDefinition fieldDef = this.FindFieldDefinition(logbook, TrainingEffectFieldId);
					if (fieldDef == null)
					{
						// The field is created on first use; the group aggregation is the maximum.
						fieldDef = logbook.CustomDataFieldDefinitions.Add(TrainingEffectFieldId, CustomDataFieldDefinitions.StandardObjectType(typeof(IActivity)), CustomDataFieldDefinitions.StandardDataType(CustomDataFieldDefinitions.StandardDataTypes.NumberDataTypeId), ResourceLookup.Label_Total_Training_Effect);
						fieldDef.GroupAggregation = CustomDataFieldGroupAggregation.AggregationType.Maximum;
						fieldDef.Options = "#$x02|1|1";
					}
					activity.SetCustomDataValue(fieldDef, (double)session.TrainingEffect);
				}

				if (!double.IsNaN(recoveryHR))
				{
					double recoveryHRDecrease = double.NaN;
					// The decrease is the last heart rate sample minus the recovery value, e.g.
					// 150 − 110 = 40. It needs the track that survived the null check above.
					if (activity.HeartRatePerMinuteTrack != null && activity.HeartRatePerMinuteTrack.Count > 0)
					{
						float hrBefore = activity.HeartRatePerMinuteTrack[activity.HeartRatePerMinuteTrack.Count - 1].Value;
						recoveryHRDecrease = hrBefore - recoveryHR;
					}

					ICustomDataFieldDefinition fieldDef = this.FindFieldDefinition(logbook, ActivityRecoveryHRFieldId);
					if (fieldDef == null)
					{
						fieldDef = logbook.CustomDataFieldDefinitions.Add(ActivityRecoveryHRFieldId, CustomDataFieldDefinitions.StandardObjectType(typeof(IActivity)), CustomDataFieldDefinitions.StandardDataType(CustomDataFieldDefinitions.StandardDataTypes.NumberDataTypeId), ResourceLookup.Label_Recovery_HeartRate);
						fieldDef.GroupAggregation = CustomDataFieldGroupAggregation.AggregationType.TimeWeightedAverage;
						fieldDef.Options = "#$x02|1|1";
					}
					activity.SetCustomDataValue(fieldDef, recoveryHR);

					if (!double.IsNaN(recoveryHRDecrease))
					{
						fieldDef = this.FindFieldDefinition(logbook, ActivityRecoveryHRDecreaseFieldId);
						if (fieldDef == null)
						{
							fieldDef = logbook.CustomDataFieldDefinitions.Add(ActivityRecoveryHRDecreaseFieldId, CustomDataFieldDefinitions.StandardObjectType(typeof(IActivity)), CustomDataFieldDefinitions.StandardDataType(CustomDataFieldDefinitions.StandardDataTypes.NumberDataTypeId), ResourceLookup.Label_Recovery_HeartRate_Decrease);
							fieldDef.GroupAggregation = CustomDataFieldGroupAggregation.AggregationType.TimeWeightedAverage;
							fieldDef.Options = "#$x02|1|1";
						}
						activity.SetCustomDataValue(fieldDef, recoveryHRDecrease);

						fieldDef = this.FindFieldDefinition(logbook, AthleteRecoveryHRDecreaseFieldId);
						if (fieldDef == null)
						{
							fieldDef = logbook.CustomDataFieldDefinitions.Add(AthleteRecoveryHRDecreaseFieldId, CustomDataFieldDefinitions.StandardObjectType(typeof(IAthleteInfoEntry)), CustomDataFieldDefinitions.StandardDataType(CustomDataFieldDefinitions.StandardDataTypes.NumberDataTypeId), ResourceLookup.Label_Recovery_HeartRate_Decrease);
							fieldDef.GroupAggregation = CustomDataFieldGroupAggregation.AggregationType.TimeWeightedAverage;
							fieldDef.Options = "#$x02|1|1";
						}
						// The decrease is also stored on the athlete's info entry for the
						// activity's start date, using a field defined for athlete info entries.
						logbook.Athlete.InfoEntries.EntryForDate(activity.StartTime).SetCustomDataValue(fieldDef, recoveryHRDecrease);
					}
				}
			}
		}

		/// <summary>
		/// Linear search of the logbook's field definitions by id; returns null when none matches,
		/// and the callers then create the field.
		/// </summary>
		private ICustomDataFieldDefinition FindFieldDefinition(ILogbook logbook, System.Guid id)
		{
			foreach (ICustomDataFieldDefinition fieldDef in logbook.CustomDataFieldDefinitions)
			{
				if (fieldDef.Id == id)
				{
					return fieldDef;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns false when the sport has no entry in the lookup, e.g. transition. For each
		/// prefix in order, categories are searched depth first: a category that does not match has
		/// its subcategories searched, with every prefix, before its next sibling. The first match
		/// is assigned and true is returned.
		/// </summary>
		private bool SetActivityCategory(IEnumerable<IActivityCategory> categories, FitFileData.SportType sport, IActivity activity)
		{
			if (!this.sportCategoryLookup.ContainsKey(sport))
				return false;

			string[] nameMatches = this.sportCategoryLookup[sport];

			foreach (String nameMatch in nameMatches)
			{
				foreach (IActivityCategory category in categories)
				{
					// The match ignores case and uses the current culture, because the culture
					// argument is null.
					if (category.Name.StartsWith(nameMatch, true, null))
					{
						activity.Category = category;
						return true;
					}
					else if (category.SubCategories.Count > 0)
					{
						if (SetActivityCategory(category.SubCategories, sport, activity))
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Cuts a series at a time: a point with the interpolated value is added at that time and
		/// every later point is removed. Example: points at 0, 10 and 20 s cut at 15 s keep 0, 10
		/// and a new point at 15. It returns at once for a null or empty series or a time at or
		/// after its end.
		/// </summary>
		private static void TrimAfter<T>(ITimeDataSeries<T> series, DateTime after)
		{
			if (series == null || series.Count == 0 || after >= series.StartTime.AddSeconds(series.TotalElapsedSeconds))
				return;

			series.Add(after, series.GetInterpolatedValue(after).Value);
			// Position of the point at or before the cut time; -1 means none, so nothing is
			// removed.
			int pos = Common.Data.Algorithm.TimeDataSeries.FindPosOnOrBefore<T>(series, after);
			if (pos == -1)
				return;
			pos++;
			while (pos < series.Count)
				series.RemoveAt(pos);
		}
	}
}
