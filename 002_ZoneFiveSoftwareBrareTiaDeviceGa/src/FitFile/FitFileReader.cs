#define TRACE

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.GPS;
using ZoneFiveSoftware.Common.Data.Measurement;
using ZoneFiveSoftware.Common.Visuals;

namespace ZoneFiveSoftware.BrareTia.Device.GarminAPI.FitFile
{
    /// <summary>
    /// Reads a FIT file record by record into a FitFileData. Definition records set the layout for
    /// a local message type. Data records are decoded against the current layout.
    /// Compressed-timestamp records take their time from a reference plus a 5-bit offset. State
    /// carried between messages lives in instance fields.
    /// </summary>
    public class FitFileReader
    {
        /// <summary>
        /// Set by ReadFileIdFieldData when the manufacturer field is 37. This class never resets
        /// it.
        /// </summary>
        public bool isMagellan = false;

        /// <summary>
        /// This is the same value as the SINT32 unspecified marker. GetGeoCoord compares against it
        /// directly.
        /// </summary>
        private int INVALID_GEO_COORD = 0x7fffffff;
        /// <summary>
        /// Stays true until the first compressed record after a new time reference, which then
        /// zeros the rollover.
        /// </summary>
        private bool zeroNextCompressedRollover = true;

        private string filePath;

        private Stream fileStream;
        private DateTime compressedTimeReference = DateTime.MinValue;
        private FitFileData file;

        /// <summary>
        /// Counts bytes consumed after the file header, for comparison with the header's DataSize.
        /// </summary>
        private uint readerPosition;
        private long compressedOffsetRollover = 0;
        private byte priorCompressedOffset = 0;

        /// <summary>
        /// Added to every converted UTC timestamp once a session has worked it out, and cleared at
        /// each activity.
        /// </summary>
        private TimeSpan? localOffset = null;

        /// <summary>
        /// The running compressed distance in 1/16 m, and the last 12-bit raw value it was advanced
        /// from.
        /// </summary>
        private uint accumulated_distance16 = 0;
        private uint last_distance16 = 0;

        private ActivityData lastActivityData;

        private static bool debugMessages = false;

        private static double geoCoordMultiplier;
        private static IDictionary<BaseTypes, object> unspecifiedFieldValues;

        /// <summary>
        /// The caller's stream is read from its current position. It is closed when Read finishes,
        /// because the BinaryReader built over it is disposed, so a second Read on this instance
        /// cannot use it.
        /// </summary>
        public FitFileReader(Stream inputStream)
        {
            this.fileStream = inputStream;
        }

        /// <summary>
        /// Read opens and closes the file itself on each call.
        /// </summary>
        public FitFileReader(string path)
        {
            this.filePath = path;
        }

        /// <summary>
        /// Holds one marker per base type for a field that is not set. Each is boxed as the exact
        /// type ReadDataFields produces, because IsUnspecified compares with Equals and a boxed
        /// byte 0xFF does not equal a boxed int 0xFF. The Z types use 0 instead of all ones.
        /// </summary>
        static FitFileReader()
        {
            debugMessages = false;
            // Converts the signed 32-bit coordinate to degrees, with 2^31 units spanning 180
            // degrees. Example: 2^30 gives 90, 2^29 gives 45, and -2^30 gives -90.
            geoCoordMultiplier = 180 / Math.Pow(2, 31);

            unspecifiedFieldValues = new Dictionary<BaseTypes, object>();
            unspecifiedFieldValues.Add(BaseTypes.ENUM, (Byte)0xff);
            unspecifiedFieldValues.Add(BaseTypes.SINT8, (SByte)0x7f);
            unspecifiedFieldValues.Add(BaseTypes.UINT8, (Byte)0xff);
            unspecifiedFieldValues.Add(BaseTypes.SINT16, (Int16)0x7fff);
            unspecifiedFieldValues.Add(BaseTypes.UINT16, (UInt16)0xffff);
            unspecifiedFieldValues.Add(BaseTypes.SINT32, (Int32)0x7fffffff);
            unspecifiedFieldValues.Add(BaseTypes.UINT32, (UInt32)0xffffffff);
            unspecifiedFieldValues.Add(BaseTypes.UINT8Z, (Byte)0);
            unspecifiedFieldValues.Add(BaseTypes.UINT16Z, (UInt16)0);
            unspecifiedFieldValues.Add(BaseTypes.UINT32Z, (UInt32)0);
        }

        public FitFileData Read()
        {
            try
            {
                if (filePath != null)
                    fileStream = File.OpenRead(filePath);

                // Only the FitFileData is replaced per call. compressedTimeReference, the rollover
                // and distance state, localOffset, lastActivityData and isMagellan keep whatever
                // an earlier Read on this instance left.
                this.file = new FitFileData();

                // binary file reader - big endian
                using (BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    try
                    {
                        // Read file header
                        ReadFileHeader(fileReader);
                        var definitions = new Dictionary<byte, DefinitionMessage>();
                        // readerPosition counts bytes consumed after the file header and is
                        // compared with the header's DataSize. Every read below must add what it
                        // consumes, or the loop bound drifts from the stream.
                        readerPosition = 0;

                        while (readerPosition < file.FileHeader.DataSize)
                        {
                            Byte recordHeader = fileReader.ReadByte();
                            var type = DecodeRecordHeaderType(recordHeader);
                            byte localMessageType = DecodeRecordHeaderLocalMessageType(recordHeader);
                            readerPosition++;

                            // A record header that lands on the last data byte, or at the end of
                            // the stream, ends the loop without its body being read.
                            if (readerPosition >= file.FileHeader.DataSize || fileReader.BaseStream.Position == fileReader.BaseStream.Length)
                                break;

                            switch (type)
                            {
                                case RecordHeaderType.Definition:
                                    DefinitionMessage definition = ReadDefinitionMessage(fileReader);
                                    // A definition for a local type replaces any earlier one, and
                                    // later records of that type use the newest layout.
                                    if (definitions.ContainsKey(localMessageType))
                                        definitions.Remove(localMessageType);
                                    definitions.Add(localMessageType, definition);

                                    if (debugMessages)
                                    {
                                        Trace.WriteLine("Definition: " + (MessageNums)definition.GlobalMessageNumber);
                                        Trace.WriteLine("   local msg=" + localMessageType);
                                    }
                                    break;

                                case RecordHeaderType.Data:
                                    // A data record whose local type has no definition consumes
                                    // nothing for its body, so the bytes that follow are read as
                                    // the next record header.
                                    if (definitions.ContainsKey(localMessageType))
                                        ReadDataMessage(fileReader, definitions[localMessageType]);
                                    else
                                        Trace.WriteLine("Data field missing definition. Local message type: " + localMessageType);
                                    break;

                                    case RecordHeaderType.CompressedTimestampData:
                                    // compressedTimeReference comes from a session's start time or
                                    // from a compressed-time event. A compressed record before
                                    // either throws out of Read, because this check sits outside
                                    // the message-level catch and only EndOfStreamException is
                                    // caught below.
                                    if (compressedTimeReference == DateTime.MinValue)
                                        throw new Exception("Missing compressed header start time.");
                                    // Plain data records with no definition are only traced. A
                                    // compressed record with no definition throws out of Read
                                    // instead.
                                    if (definitions.ContainsKey(localMessageType))
                                    {
                                        var compressedTimeOffset = DecodeCompressedRecordHeaderTimeOffset(recordHeader);
                                        ReadCompressedDataMessage(fileReader, definitions[localMessageType], compressedTimeOffset);
                                    }
                                    else
                                        throw new Exception("Data field missing definition. Local message type: " + localMessageType);
                                    break;
                            }
                        }


                    } catch (EndOfStreamException)
                    {} // some files get truncated
                }

                return this.file;
            } finally
            {
                // Only the stream opened from filePath is disposed here. A caller's stream is
                // closed by the BinaryReader's disposal instead.
                if (filePath != null)
                {
                    if (fileStream != null)
                    {
                        fileStream.Dispose();
                        fileStream = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the fixed 12-byte part of the header: four single bytes, a little-endian uint32
        /// data size and four characters. Bytes that HeaderLength declares beyond 12 are skipped
        /// unread; for example, HeaderLength 14 skips 2. A HeaderLength below 12 skips nothing, and
        /// all 12 bytes are still consumed.
        /// </summary>
        private void ReadFileHeader(BinaryReader fileReader)
        {
            file.FileHeader.HeaderLength = fileReader.ReadByte();
            file.FileHeader.ProtocolVersion = fileReader.ReadByte();
            file.FileHeader.MinorProfileVersion = fileReader.ReadByte();
            file.FileHeader.MajorProfileVersion = fileReader.ReadByte();
            // BinaryReader is little-endian, so DataSize is read little-endian whatever any
            // definition's architecture byte says.
            file.FileHeader.DataSize = fileReader.ReadUInt32();
            file.FileHeader.DataType = fileReader.ReadChars(4);

            int extraHeaderBytes = file.FileHeader.HeaderLength - 12;
            if (extraHeaderBytes > 0)
                fileReader.ReadBytes(extraHeaderBytes);
        }

        #region Record reading functions
        /// <summary>
        /// Layout after the record header: a reserved byte, an architecture byte, a two-byte global
        /// message number in that architecture's order, a field count, then three bytes per field
        /// for number, size and base type.
        /// </summary>
        private DefinitionMessage ReadDefinitionMessage(BinaryReader fileReader)
        {
            DefinitionMessage definition = new DefinitionMessage();

            fileReader.ReadByte(); // reserved
            readerPosition++;

            // architecture 0=little, 1=big
            definition.LittleEndian = (fileReader.ReadByte() == 0);
            readerPosition++;

            // The big-endian number is assembled by hand. C# evaluates the left ReadByte first, so
            // that byte is the high one. Example: bytes 0x00 0x14 give 20, which is RECORD.
            if (definition.LittleEndian)
                definition.GlobalMessageNumber = fileReader.ReadUInt16();
            else
                definition.GlobalMessageNumber = (ushort)((fileReader.ReadByte() * 256) + fileReader.ReadByte());

            readerPosition += 2;

            byte fields = fileReader.ReadByte();
            readerPosition++;
            // A field count of zero gives an empty definition whose data records consume no bytes.
            for (int i = 0; i < fields; i++)
            {
                FieldDefinition fieldDefinition = new FieldDefinition();
                fieldDefinition.FieldDefinitionNumber = fileReader.ReadByte();
                fieldDefinition.DataSize = fileReader.ReadByte();
                fieldDefinition.BaseType = fileReader.ReadByte();
                readerPosition += 3;

                definition.FieldDefinitions.Add(fieldDefinition);
            }

            return definition;
        }

        /// <summary>
        /// Bit 7 marks a compressed-timestamp header and takes precedence; otherwise bit 6 marks a
        /// definition. Example: 0x45 is a definition for local type 5, 0x05 is a data record for
        /// local type 5, and 0xA5 is a compressed record.
        /// </summary>
        private RecordHeaderType DecodeRecordHeaderType(byte recordHeader)
        {
            if ((recordHeader & 0x80) != 0)
                return RecordHeaderType.CompressedTimestampData;
            if ((recordHeader & 0x40) != 0)
                return RecordHeaderType.Definition;
            return RecordHeaderType.Data;
        }

        /// <summary>
        /// A compressed header carries the local type in bits 5 and 6, so only local types 0 to 3
        /// can be compressed. A normal header uses the low four bits, 0 to 15. Example: 0xA5 gives
        /// (0x20 &gt;&gt; 5) = 1.
        /// </summary>
        private byte DecodeRecordHeaderLocalMessageType(byte recordHeader)
        {
          if ((recordHeader & 0x80) != 0)
              return (byte)((recordHeader & 0x60)>>5);
          else
            return (byte)(recordHeader & 0x0F);
        }

        /// <summary>
        /// The low five bits are the seconds offset, 0 to 31. Example: 0xA5 gives 5.
        /// </summary>
        private byte DecodeCompressedRecordHeaderTimeOffset(byte recordHeader)
        {
            return (byte)(recordHeader & 0x1f); 
        }

        /// <summary>
        /// Handles a record whose header carries a 5-bit time offset instead of a timestamp field.
        /// The time is worked out before dispatch and is used only by RECORD messages.
        /// </summary>
        private void ReadCompressedDataMessage(BinaryReader fileReader, DefinitionMessage definition, byte timeOffset)
        {
            // messageEnd and streamEnd are taken before any field is read, so the catch can
            // realign both counters to the end of the message however far the failing read got.
            uint messageEnd = readerPosition + definition.FieldsTotalDataSize;
            long streamEnd = fileReader.BaseStream.Position + definition.FieldsTotalDataSize;
            try
            {
                // The first compressed record after a new time reference sets the rollover so that
                // its own offset maps to zero seconds. Example: reference T and offset 20 give
                // rollover -20 and time T. A following offset 25 gives T+5s. A later offset 3,
                // being below 25, adds 32, which gives rollover 12 and time T+15s.
                if (zeroNextCompressedRollover)
                {
                    zeroNextCompressedRollover = false;
                    compressedOffsetRollover = -timeOffset;
                }
                else if (timeOffset < this.priorCompressedOffset)
                {
                    // Rollover. This is expected behavior.
                    compressedOffsetRollover += 32;
                }
                // The offset is kept so the next record can detect a wrap. The field holds 5 bits,
                // 0 to 31, and any decrease is taken as exactly one wrap of 32 seconds.
                this.priorCompressedOffset = timeOffset;

                long headerOffset = compressedOffsetRollover + timeOffset;

                DateTime headerTime = compressedTimeReference.AddSeconds(headerOffset);
                MessageNums messageNum = (MessageNums)definition.GlobalMessageNumber;

                if (debugMessages)
                    Trace.WriteLine("-------------------------------------------------------------------------------------------");

                if (debugMessages)
                    Trace.WriteLine("Message: " + messageNum);

                if (debugMessages)
                    Trace.WriteLine("Compressed offest = " + headerOffset + ", time = " + headerTime.ToLongDateString() + " " + headerTime.ToLongTimeString());

                // Compressed-time events and weight-scale messages have no case here, so they fall
                // to the default and are skipped by length.
                switch (messageNum)
                {
                    case MessageNums.FILE_ID:
                        ReadFileIdFieldData(fileReader, definition);
                        break;

                    case MessageNums.FILE_CREATOR:
                        ReadDataFields(fileReader, definition);
                        break;

                    case MessageNums.DEVICE_INFO:
                        ReadDeviceInfoFieldData(fileReader, definition);
                        break;

                    case MessageNums.ACTIVITY:
                        ReadActivityFieldData(fileReader, definition);
                        break;

                    case MessageNums.SESSION:
                        ReadSessionFieldData(fileReader, definition);
                        break;

                    case MessageNums.LAP:
                        ReadLapFieldData(fileReader, definition);
                        break;

                    case MessageNums.RECORD:
                        ReadRecordFieldData(headerTime, fileReader, definition);
                        break;

                    case MessageNums.EVENT:
                        ReadEventFieldData(fileReader, definition);
                        break;

                    case MessageNums.POOL_LENGTH:
                        ReadPoolLengthFieldData(fileReader, definition);
                        break;

                    default:
                        // Unhandled messages are skipped by the definition's total size, and
                        // readerPosition moves by the same amount.
                        fileReader.ReadBytes((int)definition.FieldsTotalDataSize);
                        readerPosition += definition.FieldsTotalDataSize;
                        break;
                }
            }
            catch
            {
                // go on after the failed message, however much of it was read
                fileReader.BaseStream.Position = streamEnd;
                // readerPosition is realigned along with the stream. Left at a partial count, the
                // main loop would run on into bytes past DataSize.
                readerPosition = messageEnd;
            }
        }

        /// <summary>
        /// Dispatches a normal data record on its global message number. Any exception from a
        /// handler is swallowed below, and reading resumes at the end of this message. So an
        /// unboxing that meets an unexpected base type loses only that message. A record the
        /// handler had already added to file.Records stays there with the fields set so far.
        /// </summary>
        private void ReadDataMessage(BinaryReader fileReader, DefinitionMessage definition)
        {
            uint messageEnd = readerPosition + definition.FieldsTotalDataSize;
            long streamEnd = fileReader.BaseStream.Position + definition.FieldsTotalDataSize;
            try
            {
                MessageNums messageNum = (MessageNums)definition.GlobalMessageNumber;

                if (debugMessages)
                    Trace.WriteLine("-------------------------------------------------------------------------------------------");

                if (debugMessages)
                    Trace.WriteLine("Message: " + messageNum);

                switch (messageNum)
                {
                    case MessageNums.FILE_ID:
                        ReadFileIdFieldData(fileReader, definition);
                        break;

                    case MessageNums.FILE_CREATOR:
                        ReadDataFields(fileReader, definition);
                        break;

                    case MessageNums.DEVICE_INFO:
                        ReadDeviceInfoFieldData(fileReader, definition);
                        break;

                    case MessageNums.ACTIVITY:
                        ReadActivityFieldData(fileReader, definition);
                        break;

                    case MessageNums.SESSION:
                        ReadSessionFieldData(fileReader, definition);
                        break;

                    case MessageNums.LAP:
                        ReadLapFieldData(fileReader, definition);
                        break;

                    case MessageNums.RECORD:
                        // Plain records have no header time, so the timestamp stays MinValue
                        // unless the message carries its own TIMESTAMP field.
                        ReadRecordFieldData(DateTime.MinValue, fileReader, definition);
                        break;

                    case MessageNums.EVENT:
                        ReadEventFieldData(fileReader, definition);
                        break;

                    case MessageNums.COMPRESSED_HEADER_TIME_EVENT:
                        ReadCompressedTimeEventData(fileReader, definition);
                        break;

                    case MessageNums.WEIGHT_SCALE:
                        ReadWeightScaleFieldData(fileReader, definition);
                        break;

                    case MessageNums.POOL_LENGTH:
                        ReadPoolLengthFieldData(fileReader, definition);
                        break;

                    default:
                        // ReadUnrecognizedData consumes the same bytes as the skip branch, so both
                        // paths leave readerPosition aligned.
                        if (debugMessages)
                            ReadUnrecognizedData(fileReader, definition);
                        else
                        {
                            fileReader.ReadBytes((int)definition.FieldsTotalDataSize);
                            readerPosition += definition.FieldsTotalDataSize;
                        }
                        break;
                }
            }
            catch
            {
                // go on after the failed message, however much of it was read
                fileReader.BaseStream.Position = streamEnd;
                readerPosition = messageEnd;

            }
        }

        /// <summary>
        /// Only the manufacturer is used. The FileIdData built here is not added to file.Records.
        /// </summary>
        private void ReadFileIdFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            var data = new FileIdData();

            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];
                FileIdFields field = (FileIdFields)fieldDefinition.FieldDefinitionNumber;

                switch (field)
                {
                    case FileIdFields.MANUFACTURER:
            {
              // Unboxing needs the field to have been read as UINT16 or UINT16Z. Any other base
              // type throws, and the caller skips the message.
              data.Manufacturer = (ushort) fieldData[i];
              if (data.Manufacturer==37)
                isMagellan = true;
            }
                        break;

                    default:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            }
        }

        /// <summary>
        /// Fields are read only to consume them, and the DeviceData added carries none of their
        /// values.
        /// </summary>
        private void ReadDeviceInfoFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            ReadDataFields(fileReader, definition);
            var data = new DeviceData();
            file.Records.Add(data);
        }

        /// <summary>
        /// This starts a new activity. The compressed-distance accumulator is cleared before
        /// anything is read, and localOffset is cleared only at the end. So this activity's own
        /// TIMESTAMP is still converted with any offset an earlier session left, and the next
        /// session recomputes the offset from this activity.
        /// </summary>
        private void ReadActivityFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            accumulated_distance16 = 0;
            last_distance16 = 0;
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            var data = new ActivityData();
            
            file.Records.Add(data);
  
            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];

                ActivityFields field = (ActivityFields)fieldDefinition.FieldDefinitionNumber;
                switch (field)
                {
                    case ActivityFields.TIMESTAMP:
                        DateTime timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (timestamp != DateTime.MinValue)
                            data.Timestamp = timestamp;
                        if(debugMessages)
                            Trace.WriteLine(field + " = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;

                    case ActivityFields.LOCAL_TIMESTAMP:
                        DateTime localTimestamp = GetLocalDateTime(fieldDefinition, fieldData[i]);
                        if (localTimestamp != DateTime.MinValue)
                            data.LocalTimestamp = localTimestamp;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + localTimestamp.ToLongDateString() + " " + localTimestamp.ToLongTimeString());
                        break;

                    case ActivityFields.TOTAL_TIMER_TIME:
                        data.TotalTimerTime = GetTimeSpan(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalTimerTime);
                        break;

                    case ActivityFields.NUM_SESSIONS:
                        data.NumSessions = GetActivityNumSessions(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.NumSessions);
                        break;

                    case ActivityFields.TYPE:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (ActivityTypes)fieldData[i]);
                        break;

                    case ActivityFields.EVENT:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (FitFileData.Events)fieldData[i]);
                        break;

                    case ActivityFields.EVENT_TYPE:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (FitFileData.EventTypes)fieldData[i]);
                        break;

                    case ActivityFields.EVENT_GROUP:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (Byte)fieldData[i]);
                        break;
                    default:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            } // for

            // ReadSessionFieldData reads lastActivityData to decide whether session times need the
            // local offset.
            lastActivityData = data;
            this.localOffset = null;
        }

        /// <summary>
        /// Reads a session summary. Latitude and longitude may arrive in either order, and
        /// StartLocation is set once both have been seen and neither is the invalid marker. After
        /// the fields, the start time may be shifted by a local offset and becomes the reference
        /// for compressed timestamps.
        /// </summary>
        private void ReadSessionFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            var data = new SessionData();
            var startLat = float.NaN;
            var startLong = float.NaN;
            file.Records.Add(data);

            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];

                SessionFields field = (SessionFields)fieldDefinition.FieldDefinitionNumber;
                switch (field)
                {
                    case SessionFields.TIMESTAMP:
                        var timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;
                    case SessionFields.START_TIME:
                        DateTime startTime = GetDateTime(fieldDefinition, fieldData[i]);
                        if (startTime!=DateTime.MinValue)
                            data.StartTime = startTime;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + startTime.ToLongDateString() + " " + startTime.ToLongTimeString());
                        break;

                   case SessionFields.START_POSITION_LAT:
                        startLat =  GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(startLat) && !float.IsNaN(startLong))
                            data.StartLocation = new GPSLocation(startLat, startLong);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + startLat);
                        break;

                    case SessionFields.START_POSITION_LONG:
                        startLong = GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(startLat) && !float.IsNaN(startLong))
                            data.StartLocation = new GPSLocation(startLat, startLong);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + startLong);
                        break;

                    case SessionFields.NEC_LAT:
                    case SessionFields.NEC_LONG:
                    case SessionFields.SWC_LAT:
                    case SessionFields.SWC_LONG:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetGeoCoord(fieldDefinition, fieldData[i]));
                        break;

                    case SessionFields.TOTAL_ELAPSED_TIME:
                        data.TotalElapsedTime = GetTimeSpan(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalElapsedTime);
                        break;

                    case SessionFields.TOTAL_TIMER_TIME:
                        data.TotalTimerTime = GetTimeSpan(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalTimerTime);
                        break;

                    case SessionFields.TOTAL_DISTANCE:
                        var distanceMeters = GetDistanceMeters(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(distanceMeters))
                            data.DistanceMeters = distanceMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + distanceMeters);
                        break;

                    case SessionFields.FIRST_LAP_INDEX:
                        data.FirstLapIndex = GetFirstLapIndex(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.FirstLapIndex);
                        break;

                    case SessionFields.NUM_LAPS:
                        data.NumLaps = GetNumLaps(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.NumLaps);
                        break;

                    case SessionFields.MESSAGE_INDEX:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetMessageIndex(fieldDefinition, fieldData[i]));
                        break;

                    case SessionFields.TOTAL_CYCLES:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetTotalCycles(fieldDefinition, fieldData[i]));
                        break;

                    case SessionFields.TOTAL_CALORIES:
                        var totalCalories = GetTotalCalories(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(totalCalories))
                            data.Calories = totalCalories;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + totalCalories);
                        break;

                    case SessionFields.TOTAL_FAT_CALORIES:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetTotalCalories(fieldDefinition, fieldData[i]));
                        break;

                    case SessionFields.AVG_SPEED:
                        data.AvgSpeedMetersPerSecond = GetSpeedMetersPerSecond(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgSpeedMetersPerSecond);
                        break;

                    case SessionFields.MAX_SPEED:
                        data.MaxSpeedMetersPerSecond = GetSpeedMetersPerSecond(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxSpeedMetersPerSecond);
                        break;

                    case SessionFields.AVG_POWER:
                        data.AvgPowerWatts = GetPowerWatts(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgPowerWatts);
                        break;

                    case SessionFields.MAX_POWER:
                        data.MaxPowerWatts = GetPowerWatts(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxPowerWatts);
                        break;

                    case SessionFields.TOTAL_ASCENT:
                        var ascendMeters  = GetAscendDescendMeters(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(ascendMeters))
                            data.AscendMeters = ascendMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + ascendMeters);
                        break;

                    case SessionFields.TOTAL_DESCENT:
                        var descendMeters = GetAscendDescendMeters(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(descendMeters))
                            data.DescendMeters = descendMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + descendMeters);
                        break;

                    case SessionFields.AVG_HEART_RATE:
                        data.AvgHeartRateBpm = GetHeartRateBpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgHeartRateBpm);
                        break;

                    case SessionFields.MAX_HEART_RATE:
                        data.MaxHeartRateBpm = GetHeartRateBpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxHeartRateBpm);
                        break;

                    case SessionFields.AVG_CADENCE:
                        data.AvgCadenceRpm = GetCadenceRpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgCadenceRpm);
                        break;

                    case SessionFields.MAX_CADENCE:
                        data.MaxCadenceRpm = GetCadenceRpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxCadenceRpm);
                        break;

                    case SessionFields.EVENT:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (FitFileData.Events)fieldData[i]);
                        break;

                    case SessionFields.EVENT_TYPE:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (FitFileData.EventTypes)fieldData[i]);
                        break;

                    case SessionFields.EVENT_GROUP:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (Byte)fieldData[i]);
                        break;

                    case SessionFields.SPORT:
                        data.SportType = (FitFileData.SportType)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.SportType);
                        break;

                    case SessionFields.SUB_SPORT:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (SubSportType)fieldData[i]);
                        break;

                    case SessionFields.TRIGGER:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (SessionTriggerType)fieldData[i]);
                        break;

                    case SessionFields.TOTAL_TRAINING_EFFECT:
                        // An unspecified value, 0xFF for a UINT8, leaves TrainingEffect unset.
                        if (!fieldDefinition.IsUnspecified(fieldData[i]))
                        {
                            data.TrainingEffect = (byte)fieldData[i];
                            data.TrainingEffect/=10;
                        }
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;

                    case SessionFields.POOL_LENGTH:
                        data.PoolLength = (ushort)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;

                    case SessionFields.POOL_LENGTH_UNIT:
                        // Any unit byte other than 0, including the unspecified 0xFF, maps to
                        // yards.
                        data.PoolLengthUnits = (byte)fieldData[i] == 0 ? Length.Units.Meter : Length.Units.Yard;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;

                    default:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            }

            // This applies only when three things hold: the last activity's UTC timestamp is
            // missing or earlier than 2000, that activity gave a local timestamp, and no offset
            // has been worked out since that activity. A missing timestamp also passes the year
            // test, since DateTime.MinValue has year 1.
            if (lastActivityData!=null &&
                lastActivityData.Timestamp.Year < 2000 &&
                lastActivityData.LocalTimestamp != DateTime.MinValue &&
                localOffset == null)
            {
                // With no UTC timestamp, the offset is the distance from this session's start to
                // the activity's local time. Otherwise it is the activity's local time measured
                // from the 1989-12-31 zero point.
                var ZeroDateTime = new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);
                if (lastActivityData.Timestamp == DateTime.MinValue)
                    localOffset = lastActivityData.LocalTimestamp - data.StartTime;
                else
                    localOffset = lastActivityData.LocalTimestamp - ZeroDateTime;

                // The session's own start time was read before the offset existed, so it is
                // shifted here. Every GetDateTime call after this adds the offset directly, until
                // the next activity clears it.
                data.StartTime = data.StartTime.Add(localOffset.Value);
            }

            // Any session with a start time becomes the compressed-timestamp reference. Unlike the
            // compressed-time event, this does not rearm the rollover reset.
            if (data.StartTime != DateTime.MinValue)
                compressedTimeReference = data.StartTime;
        }

        /// <summary>
        /// Reads a lap. Start and end positions each need both coordinates before a GPSLocation is
        /// built. cycles stays 0 unless the lap carries TOTAL_CYCLES.
        /// </summary>
        private void ReadLapFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            var data = new LapData();
            var startLat = float.NaN;
            var startLong = float.NaN;
            var endLat = float.NaN;
            var endLong = float.NaN;
            double cycles = 0;

            file.Records.Add(data);

            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];
                LapFields field = (LapFields)fieldDefinition.FieldDefinitionNumber;
                switch (field)
                {
                    case LapFields.TIMESTAMP:
                        var timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                        Trace.WriteLine(field + " = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;
                    case LapFields.START_TIME:
                        DateTime startTime = GetDateTime(fieldDefinition, fieldData[i]);
                        if (startTime != DateTime.MinValue)
                            data.StartTime = startTime;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + startTime.ToLongDateString() + " " + startTime.ToLongTimeString());
                        break;

                    case LapFields.START_POSITION_LAT:
                        startLat = GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(startLat) && !float.IsNaN(startLong))
                            data.StartLocation = new GPSLocation(startLat, startLong);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + startLat);
                        break;

                    case LapFields.START_POSITION_LONG:
                        startLong = GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(startLat) && !float.IsNaN(startLong))
                            data.StartLocation = new GPSLocation(startLat, startLong);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + startLong);
                        break;

                    case LapFields.END_POSITION_LAT:
                        endLat = GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(endLat) && !float.IsNaN(endLong))
                            data.EndLocation = new GPSLocation(endLat, endLong);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + endLat);
                        break;

                    case LapFields.END_POSITION_LONG:
                        endLong = GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(endLat) && !float.IsNaN(endLong))
                            data.EndLocation = new GPSLocation(endLat, endLong);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + endLong);
                        break;

                    case LapFields.NEC_LAT:
                    case LapFields.NEC_LONG:
                    case LapFields.SWC_LAT:
                    case LapFields.SWC_LONG:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetGeoCoord(fieldDefinition, fieldData[i]));
                        break;

                    case LapFields.TOTAL_ELAPSED_TIME:
                        data.TotalElapsedTime = GetTimeSpan(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalElapsedTime);
                        break;

                    case LapFields.TOTAL_TIMER_TIME:
                        data.TotalTimerTime = GetTimeSpan(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalTimerTime);
                        break;

                    case LapFields.TOTAL_DISTANCE:
                        var distanceMeters = GetDistanceMeters(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(distanceMeters))
                            data.DistanceMeters = distanceMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + distanceMeters);
                        break;

                    case LapFields.MESSAGE_INDEX:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetMessageIndex(fieldDefinition, fieldData[i]));
                        break;

                    case LapFields.TOTAL_CYCLES:
                        cycles = GetTotalCycles(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + cycles);
                        break;

                    case LapFields.TOTAL_CALORIES:
                        var totalCalories = GetTotalCalories(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(totalCalories))
                            data.Calories = totalCalories;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + totalCalories);
                        break;

                    case LapFields.TOTAL_FAT_CALORIES:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetTotalCalories(fieldDefinition, fieldData[i]));
                        break;

                    case LapFields.AVG_SPEED:
                        data.AvgSpeedMetersPerSecond = GetSpeedMetersPerSecond(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgSpeedMetersPerSecond);
                        break;

                    case LapFields.MAX_SPEED:
                        data.MaxSpeedMetersPerSecond = GetSpeedMetersPerSecond(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxSpeedMetersPerSecond);
                        break;

                    case LapFields.AVG_POWER:
                        data.AvgPowerWatts = GetPowerWatts(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgPowerWatts);
                        break;

                    case LapFields.MAX_POWER:
                        data.MaxPowerWatts = GetPowerWatts(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxPowerWatts);
                        break;

                    case LapFields.TOTAL_ASCENT:
                        var ascendMeters = GetAscendDescendMeters(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(ascendMeters))
                            data.AscendMeters = ascendMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + ascendMeters);
                        break;

                    case LapFields.TOTAL_DESCENT:
                        var descendMeters = GetAscendDescendMeters(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(descendMeters))
                            data.DescendMeters = descendMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + descendMeters);
                        break;

                    case LapFields.AVG_HEART_RATE:
                        data.AvgHeartRateBpm = GetHeartRateBpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgHeartRateBpm);
                        break;

                    case LapFields.MAX_HEART_RATE:
                        data.MaxHeartRateBpm = GetHeartRateBpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxHeartRateBpm);
                        break;

                    case LapFields.AVG_CADENCE:
                        data.AvgCadenceRpm = GetCadenceRpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.AvgCadenceRpm);
                        break;

                    case LapFields.MAX_CADENCE:
                        data.MaxCadenceRpm = GetCadenceRpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.MaxCadenceRpm);
                        break;

                    case LapFields.EVENT:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (FitFileData.Events)fieldData[i]);
                        break;

                    case LapFields.EVENT_TYPE:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (FitFileData.EventTypes)fieldData[i]);
                        break;

                    case LapFields.EVENT_GROUP:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (Byte)fieldData[i]);
                        break;

                    case LapFields.INTENSITY:
                        // The type test keeps a non-byte value from throwing here. Such a value
                        // leaves Intensity unchanged.
                        if (!fieldDefinition.IsUnspecified(fieldData[i]) && fieldData[i] is byte)
                            data.Intensity = (FitFileData.LapIntensity)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.Intensity);
                        break;

                    case LapFields.LAP_TRIGGER:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (LapTrigger)fieldData[i]);
                        break;

                    case LapFields.SPORT:
                        data.SportType = (FitFileData.SportType)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.SportType);
                        break;

                    default:

                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            }

            // A swimming lap with zero distance and no cycles is marked as rest, overriding any
            // intensity read above.
            if (data.SportType == FitFileData.SportType.SWIMMING && data.DistanceMeters == 0 && cycles == 0)
                data.Intensity = FitFileData.LapIntensity.REST;
        }

        /// <summary>
        /// headerTime is either the compressed time or MinValue, and a TIMESTAMP field in the
        /// message overrides it. Location is set only once both coordinates are valid, in whichever
        /// order they arrive.
        /// </summary>
        private void ReadRecordFieldData(DateTime headerTime, BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            var data = new RecordData();
            data.Timestamp = headerTime;
            var latitude = float.NaN;
            var longitude = float.NaN;
            file.Records.Add(data);

            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];
                RecordFields field = (RecordFields)fieldDefinition.FieldDefinitionNumber;
                switch (field)
                {
                    case RecordFields.TIMESTAMP:
                        var timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (timestamp != DateTime.MinValue)
                            data.Timestamp = timestamp;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;

                    case RecordFields.POSITION_LAT:
                        latitude = GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(latitude) && !float.IsNaN(longitude))
                            data.Location = new GPSLocation(latitude, longitude);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + latitude); 
                        break;

                    case RecordFields.POSITION_LONG:
                        longitude = GetGeoCoord(fieldDefinition, fieldData[i]);
                        if (!float.IsNaN(latitude) && !float.IsNaN(longitude))
                            data.Location = new GPSLocation(latitude, longitude);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + longitude);
                        break;

                    case RecordFields.DISTANCE:
                        var distanceMeters = GetDistanceMeters(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(distanceMeters))
                            data.DistanceMeters = distanceMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + distanceMeters);
                        break;

                    case RecordFields.TIME_FROM_COURSE:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetSignedTimeSpan(fieldDefinition, fieldData[i]));
                        break;

                    case RecordFields.ALTITUDE:
						var altitudeMeters = GetAltitude(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(altitudeMeters))
                            data.AltitudeMeters = altitudeMeters;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + altitudeMeters);
                        break;

                    case RecordFields.SPEED:
                        var speedMetersPerSecond = GetSpeedMetersPerSecond(fieldDefinition, fieldData[i]);
                        if (!double.IsNaN(speedMetersPerSecond))
                            data.SpeedMetersPerSecond = speedMetersPerSecond;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + speedMetersPerSecond);
                        break;

                    case RecordFields.HEART_RATE:
                        data.HeartRateBpm = GetHeartRateBpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.HeartRateBpm);
                        break;

                    case RecordFields.POWER:
                        data.PowerWatts = GetPowerWatts(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.PowerWatts);
                        break;

                    case RecordFields.GRADE:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + GetGrade(fieldDefinition, fieldData[i]));
                        break;

                    case RecordFields.CADENCE:
                        data.CadenceRpm = GetCadenceRpm(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.CadenceRpm);
                        break;

                    case RecordFields.TEMPERATURE:
                        data.TemperatureCelsuis = GetTemperatureCelsius(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TemperatureCelsuis);
                        break;

                    case RecordFields.VERTICAL_OSCILLATION:
                        data.VerticalOscillationMillimeters = GetVerticalOscillationMillimeters(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.VerticalOscillationMillimeters);
                        break;

                    case RecordFields.GROUND_CONTACT_TIME:
                        data.GroundContactTimeMilliseconds = GetGroundContactTimeMilliseconds(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.GroundContactTimeMilliseconds);
                        break;

                    case RecordFields.LEFT_RIGHT_BALANCE:
                        data.LeftPowerPercent = GetLeftPowerPercent(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.LeftPowerPercent);
                        break;

                    case RecordFields.TOTAL_HEMOGLOBIN_CONC:
                        data.TotalHemoglobinConcentration = GetTotalHemoglobinConcentration(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalHemoglobinConcentration);

                        break;
                    case RecordFields.SATURATED_HEMOGLOBIN_PERCENT:
                        data.SaturatedHemoglobinPercent = GetSaturatedHemoglobinPercent(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.SaturatedHemoglobinPercent);

                        break;

                    case RecordFields.CYCLES:
                    case RecordFields.TOTAL_CYCLES:
                    case RecordFields.ACCUMULATED_POWER:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;

                    case RecordFields.COMPRESSED_SPEED_DISTANCE:
                        // These reuse the locals declared in the DISTANCE and SPEED cases, because
                        // all sections of a switch share one scope.
                        speedMetersPerSecond = double.NaN;
                        distanceMeters = double.NaN;

                        if (!fieldDefinition.IsUnspecified(fieldData[i]))
                        {
                            // The three bytes hold two 12-bit values. Example: 0x2C 0x51 0x03 give
                            // speed 0x12C = 300, which is 3.00 m/s, and distance (0x51 >> 4) |
                            // (0x03 << 4) = 53 sixteenths of a metre. An array shorter than three
                            // bytes throws, and the message is skipped.
                            var speedAndDistance = (byte[])fieldData[i];

                            // speed: low 12 bits, 1/100 m/s
                            var rawSpeed = (UInt16)(speedAndDistance[0] | ((speedAndDistance[1] & 0x0F) << 8));
                            speedMetersPerSecond = rawSpeed / 100.0;  // metric output units =  m/s

                            // distance: high 12 bits, 1/16 m, rolls over at 4096
                            var rawDistance16 = (uint)((speedAndDistance[1] >> 4) | (speedAndDistance[2] << 4));

                            // The uint subtraction wraps and the mask keeps 12 bits, so a rollover
                            // still yields the forward step. Example: last 4090 and new 6 give (6
                            // - 4090) & 0xFFF = 12, which adds 0.75 m. The running total is
                            // cleared only when an activity message is read, and the first value
                            // after that is measured from 0.
                            accumulated_distance16 += (rawDistance16 - last_distance16) & 0xFFF;
                            last_distance16 = rawDistance16;
                            distanceMeters = accumulated_distance16 / 16.0;  // metric output units =  m
                        }
                        if (!double.IsNaN(distanceMeters))
                            data.DistanceMeters = distanceMeters;
                        if (!double.IsNaN(speedMetersPerSecond))
                            data.SpeedMetersPerSecond = speedMetersPerSecond;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + speedMetersPerSecond + " / " + distanceMeters);

                        break;

                    default:

                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            }
        }

        private void ReadEventFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            var data = new EventData();
            file.Records.Add(data);

            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];
                EventFields field = (EventFields)fieldDefinition.FieldDefinitionNumber;
                switch (field)
                {
                    case EventFields.TIMESTAMP:
                        var timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (timestamp != DateTime.MinValue)
                            data.Timestamp = timestamp;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;

                    case EventFields.DATA:
                        // DATA is unboxed as UInt32, so it is kept only from a UINT32 or UINT32Z
                        // field. Another base type throws, and the message is skipped.
                        if (!fieldDefinition.IsUnspecified(fieldData[i]))
                            data.Data = (UInt32)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;

                    case EventFields.DATA16:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;

                    case EventFields.EVENT:
                        data.Event = (FitFileData.Events)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.Event);
                        break;

                    case EventFields.EVENT_TYPE:
                        data.EventType = (FitFileData.EventTypes)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.EventType);
                        break;

                    case EventFields.EVENT_GROUP:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + (Byte)fieldData[i]);
                        break;

                    default:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one pool length. TOTAL_STROKES falls back to 0 when unspecified. LENGTH_TYPE 1
        /// sets IsActive; any other value, including unspecified, leaves it false.
        /// </summary>
        private void ReadPoolLengthFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            PoolLengthData data = new PoolLengthData();
            file.Records.Add(data);

            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];
                PoolLengthFields field = (PoolLengthFields)fieldDefinition.FieldDefinitionNumber;
                switch (field)
                {
                    case PoolLengthFields.TIMESTAMP:
                        DateTime timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (timestamp != DateTime.MinValue)
                            data.Timestamp = timestamp;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;

                    case PoolLengthFields.START_TIME:
                        DateTime startTime = GetDateTime(fieldDefinition, fieldData[i]);
                        if (startTime != DateTime.MinValue)
                            data.StartTime = startTime;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + startTime.ToLongDateString() + " " + startTime.ToLongTimeString());
                        break;

                    case PoolLengthFields.TOTAL_ELAPSED_TIME:
                        data.TotalElapsedTime = GetTimeSpan(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalElapsedTime);
                        break;

                    case PoolLengthFields.TOTAL_TIMER_TIME:
                        data.TotalTimerTime = GetTimeSpan(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.TotalTimerTime);
                        break;

                    case PoolLengthFields.TOTAL_STROKES:
                        data.NumStrokes = fieldDefinition.IsUnspecified(fieldData[i]) ? 0 : (ushort)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.NumStrokes);
                        break;

                    case PoolLengthFields.SWIM_STROKE:
                        data.StrokeType = (FitFileData.StrokeTypes)fieldData[i];
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.StrokeType);
                        break;

                    case PoolLengthFields.LENGTH_TYPE:
                        data.IsActive = (byte)fieldData[i] == 1;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + data.IsActive);
                        break;

                    default:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            }
        }

        /// <summary>
        /// Resets the compressed-timestamp reference from field 253 and arms the rollover reset for
        /// the next compressed record. No record is added. The reference includes any localOffset
        /// in force through GetDateTime. An unspecified timestamp sets it to MinValue, after which
        /// compressed records throw in Read.
        /// </summary>
        private void ReadCompressedTimeEventData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];
                switch (fieldDefinition.FieldDefinitionNumber)
                {
                    case 253:
                        compressedTimeReference = GetDateTime(fieldDefinition, fieldData[i]);
                        zeroNextCompressedRollover = true;
                        break;
                }
            }
        }

        private void ReadWeightScaleFieldData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            var data = new WeightScaleData();
            file.Records.Add(data);

            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];

                WeightScaleFields field = (WeightScaleFields)fieldDefinition.FieldDefinitionNumber;
                switch (field)
                {
                    case WeightScaleFields.TIMESTAMP:
                        var timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (timestamp != DateTime.MinValue)
                            data.Timestamp = timestamp;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;

                    case WeightScaleFields.WEIGHT:
                        // This is unboxed before the unspecified check, so a WEIGHT field read as
                        // anything but UINT16 throws here and the message is skipped. 0xFFFE is
                        // treated like unspecified. The continue belongs to the field loop, so it
                        // moves on to the next field. Example: 7250 gives 72.50 kg.
                        ushort weight16 = (ushort)fieldData[i];
						if (weight16 == 0xFFFE || fieldDefinition.IsUnspecified(fieldData[i]))  // some don't record a weight
							continue;
                        double weightKilograms = weight16 / 100.0;  // metric output units =  kg

                        data.WeightKilograms = weightKilograms;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + weightKilograms + " kg");
                        break;

                    case WeightScaleFields.PERCENT_FAT:
                        if (fieldDefinition.IsUnspecified(fieldData[i]))
                            continue;
                        // Example: 2150 gives 21.50 %.
                        double percentFat = ((ushort)fieldData[i]) / 100.0;
                        data.BodyFatPercentage = percentFat;
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + percentFat + " %");
                        break;

                    default:
                        if (debugMessages)
                            Trace.WriteLine(field + " = " + fieldData[i]);
                        break;
                }
            }
        }

        /// <summary>
        /// Consumes the message through ReadDataFields, so readerPosition stays aligned. Field 253
        /// is decoded as a timestamp whatever the message is.
        /// </summary>
        private void ReadUnrecognizedData(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = ReadDataFields(fileReader, definition);
            for (int i = 0; i < definition.FieldDefinitions.Count; i++)
            {
                FieldDefinition fieldDefinition = definition.FieldDefinitions[i];
                Trace.WriteLine("Field Definition # = " + fieldDefinition.FieldDefinitionNumber + ", Base Type = " + fieldDefinition.BaseType + ", Data Size = " + fieldDefinition.DataSize);
                switch (fieldDefinition.FieldDefinitionNumber)
                {
                    case 253:
                        var timestamp = GetDateTime(fieldDefinition, fieldData[i]);
                        if (debugMessages)
                            Trace.WriteLine("Value = " + timestamp.ToLongDateString() + " " + timestamp.ToLongTimeString());
                        break;
                    default:
                        var value = fieldData[i] == null ? "NULL" : fieldData[i].ToString();
                        Trace.WriteLine("Value = " + value);
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads one value per field definition, in definition order, so index i of the result
        /// matches FieldDefinitions[i]. Each value is boxed as byte, sbyte, short, ushort, int,
        /// uint, float, double, string or byte[] according to its base type, or as null for an
        /// unknown base type. The unboxing casts in the handlers and the unspecified table depend
        /// on exactly these types.
        /// </summary>
        private IList<object> ReadDataFields(BinaryReader fileReader, DefinitionMessage definition)
        {
            IList<object> fieldData = new List<object>();
            int actualDataReadSize = 0;

            foreach (var fieldDefinition in definition.FieldDefinitions)
            {
                BaseTypes baseType = (BaseTypes)fieldDefinition.BaseType;
                // The size starts at the declared value, so STRING, BYTE and unknown types, which
                // read exactly DataSize, pass both checks below.
                actualDataReadSize = fieldDefinition.DataSize;

                switch (baseType)
                {
                    case BaseTypes.ENUM:
                    case BaseTypes.UINT8:
                    case BaseTypes.UINT8Z:
                        fieldData.Add(fileReader.ReadByte());
                        actualDataReadSize = 1;
                        break;

                    case BaseTypes.SINT8:
                        Byte rawByte = fileReader.ReadByte();
                        actualDataReadSize = 1;
                        // Example: 0xFF becomes -1, and 0x80 becomes -128.
                        if (rawByte <= 127)
                            fieldData.Add((SByte)rawByte);
                        else
                            fieldData.Add((SByte)(rawByte - 256));
                        break;

                    case BaseTypes.SINT16:
                        actualDataReadSize = 2;
                        if (definition.LittleEndian)
                            fieldData.Add(fileReader.ReadInt16());
                        else
                        {
                            // Bytes are reversed before BitConverter, which reads in the machine's
                            // order, so the reversal gives the right value on a little-endian
                            // machine.
                            byte[] bytes = ReverseBytes(fileReader.ReadBytes(actualDataReadSize));
                            fieldData.Add(BitConverter.ToInt16(bytes, 0));
                        }
                        break;

                    case BaseTypes.UINT16:
                    case BaseTypes.UINT16Z:
                        actualDataReadSize = 2;
                        if (definition.LittleEndian)
                            fieldData.Add(fileReader.ReadUInt16());
                        else
                        {
                            byte[] bytes = ReverseBytes(fileReader.ReadBytes(actualDataReadSize));
                            fieldData.Add(BitConverter.ToUInt16(bytes, 0));
                        }
                        break;

                    case BaseTypes.SINT32:
                        actualDataReadSize = 4;
                        if (definition.LittleEndian)
                            fieldData.Add(fileReader.ReadInt32());
                        else
                        {
                            byte[] bytes = ReverseBytes(fileReader.ReadBytes(actualDataReadSize));
                            fieldData.Add(BitConverter.ToInt32(bytes, 0));
                        }
                        break;

                    case BaseTypes.UINT32:
                    case BaseTypes.UINT32Z:
                        actualDataReadSize = 4;
                        if (definition.LittleEndian)
                            fieldData.Add(fileReader.ReadUInt32());
                        else
                        {
                            byte[] bytes = ReverseBytes(fileReader.ReadBytes(actualDataReadSize));
                            fieldData.Add(BitConverter.ToUInt32(bytes, 0));
                        }
                        break;

                    case BaseTypes.STRING:
                        // The whole declared size is decoded, so any zero padding stays in the
                        // string as NUL characters.
                        var chars = System.Text.Encoding.UTF8.GetChars(fileReader.ReadBytes(fieldDefinition.DataSize));
                        fieldData.Add(new String(chars));
                        break;

                    case BaseTypes.FLOAT32:
                        actualDataReadSize = 4;
                        if (definition.LittleEndian)
                            fieldData.Add(fileReader.ReadSingle());
                        else
                        {
                            byte[] bytes = ReverseBytes(fileReader.ReadBytes(actualDataReadSize));
                            fieldData.Add(BitConverter.ToSingle(bytes, 0));
                        }
                        break;

                    case BaseTypes.FLOAT64:
                        actualDataReadSize = 8;
                        if (definition.LittleEndian)
                            fieldData.Add(fileReader.ReadDouble());
                        else
                        {
                            byte[] bytes = ReverseBytes(fileReader.ReadBytes(actualDataReadSize));
                            fieldData.Add(BitConverter.ToDouble(bytes, 0));
                        }
                        break;

                    case BaseTypes.BYTE:
                        fieldData.Add(fileReader.ReadBytes(fieldDefinition.DataSize));
                        break;

                    default:
                        fileReader.ReadBytes(fieldDefinition.DataSize);
                        fieldData.Add(null);
                        break;
                }

                // A numeric field declared smaller than its base type, such as a UINT32 with
                // DataSize 2, has already over-read when this throws. The caller's catch moves the
                // stream back to the message end.
                if (actualDataReadSize > fieldDefinition.DataSize)
                    throw new Exception("Read more bytes than field definition data size");

                // If read less than size in Field Definition, which can happen for dynamic field sizes.
                // Skip a block equal to the difference. ex. Serial number can be 16-bit so in some cases the device writes
                //    just 2 bytes for serial number and skips a block (per the SDK example code).
                if (actualDataReadSize < fieldDefinition.DataSize)
                    fileReader.ReadBytes(fieldDefinition.DataSize - actualDataReadSize);
                // This adds the declared size, not the bytes read. For an array field such as a
                // UINT16 with DataSize 6, only the first element is kept and the other 4 bytes are
                // skipped above.
                readerPosition += fieldDefinition.DataSize;
            }
            return fieldData;
        }

        /// <summary>
        /// Returns a new array and leaves the input unchanged.
        /// </summary>
        private byte[] ReverseBytes(byte[] bytes)
        {
            byte[] reversed = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                reversed[i] = bytes[bytes.Length - 1 - i];
            return reversed;
        }

        private class DefinitionMessage
        {
            public ushort GlobalMessageNumber;
            /// <summary>
            /// Always overwritten by ReadDefinitionMessage from the architecture byte.
            /// </summary>
            public bool LittleEndian = true;
            public IList<FieldDefinition> FieldDefinitions = new List<FieldDefinition>();

            /// <summary>
            /// 0xffffffff marks the sum as not yet computed. At most 255 fields of at most 255
            /// bytes each give 65025, which can never reach it. The sum is cached on first read, so
            /// FieldDefinitions must be complete before anything asks for it; ReadDefinitionMessage
            /// returns the definition only after adding every field.
            /// </summary>
            private uint fieldsTotalDataSize = 0xffffffff;
            public uint FieldsTotalDataSize
            {
                get
                {
                    if (fieldsTotalDataSize == 0xffffffff)
                    {
                        fieldsTotalDataSize = 0;
                        foreach (FieldDefinition fieldDefinition in FieldDefinitions)
                        {
                            fieldsTotalDataSize += fieldDefinition.DataSize;
                        }
                    }
                    return fieldsTotalDataSize;
                }
            }
        }

        private class FieldDefinition
        {
            public byte FieldDefinitionNumber;
            public byte DataSize;
            public byte BaseType;

            /// <summary>
            /// A value is unspecified when it is null, equals its base type's entry in
            /// unspecifiedFieldValues, or is a BYTE array of all 0xFF; an empty BYTE array also
            /// counts. Equals on boxed values compares types as well, so the table's types must
            /// match those ReadDataFields boxes. STRING, FLOAT32 and FLOAT64 are never unspecified
            /// here.
            /// </summary>
            public bool IsUnspecified(object fieldValue)
            {
                if (fieldValue == null)
                    return true;
                BaseTypes baseType = (BaseTypes)this.BaseType;

                if (unspecifiedFieldValues.ContainsKey(baseType))
                    return fieldValue.Equals(unspecifiedFieldValues[baseType]);

                switch (baseType)
                {
                    case BaseTypes.BYTE:
                        byte[] values = (byte[])fieldValue;
                        foreach (byte b in values)
                            if (b != 0xff)
                                return false;
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Unboxing needs a UINT32 field. Example: 123456 gives 1234.56 m.
        /// </summary>
        private double GetDistanceMeters(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Double.NaN;
            return (uint)fieldValue / 100.0; // metric output units =  m
        }

        private ushort GetFirstLapIndex(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return 0;
            return (ushort)fieldValue;
        }

        /// <summary>
        /// An unspecified lap count becomes 1, unlike the other counters here, which become 0.
        /// </summary>
        private ushort GetNumLaps(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return 1;
            return (ushort)fieldValue;
        }

        private ushort GetMessageIndex(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return 0;
            return (ushort)fieldValue;
        }

        private double GetTotalCycles(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return 0;
            return (uint)fieldValue;
        }

        private float GetTotalCalories(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Single.NaN;
            return (ushort)fieldValue;
        }

        /// <summary>
        /// Example: 3500 gives 3.5 m/s.
        /// </summary>
        private double GetSpeedMetersPerSecond(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Double.NaN;
            return (ushort)fieldValue / 1000.0; // metric output units =  m/s
        }

        private float GetPowerWatts(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Single.NaN;
            return (ushort)fieldValue;
        }

        private double GetAscendDescendMeters(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Double.NaN;
            return (ushort)fieldValue; // metric output units =  meters
        }

        private float GetHeartRateBpm(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Single.NaN;
            return (byte)fieldValue;
        }
   
        private float GetCadenceRpm(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Single.NaN;
            return (byte)fieldValue;
        }

        private float GetTemperatureCelsius(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Single.NaN;
            return (sbyte)fieldValue;
        }

        /// <summary>
        /// fieldValue.GetType() runs before the unspecified check, so a null value from an unknown
        /// base type throws here and the message is skipped. The same holds for the three
        /// converters below that begin this way.
        /// </summary>
        private float GetVerticalOscillationMillimeters(FieldDefinition fieldDefinition, object fieldValue)
        {
            var valueType = fieldValue.GetType();

            if (fieldDefinition.IsUnspecified(fieldValue))
                return float.NaN;
            // Example: 955 gives 95.5 mm.
            return (ushort)fieldValue / 10f;
        }

        private float GetGroundContactTimeMilliseconds(FieldDefinition fieldDefinition, object fieldValue)
        {
            var valueType = fieldValue.GetType();

            if (fieldDefinition.IsUnspecified(fieldValue))
                return float.NaN;
            // Example: 2475 gives 247.5 ms.
            return (ushort)fieldValue / 10f;
        }

        /// <summary>
        /// There is no unspecified check. 0xFF gives 228 - 255 = -27, which the range test turns
        /// into NaN. Example: 178 gives 50 %. Raw values of 128 or below and 228 or above also give
        /// NaN.
        /// </summary>
        private float GetLeftPowerPercent(FieldDefinition fieldDefinition, object fieldValue)
        {
            float leftPercent = 228f - (byte)fieldValue;
            if (leftPercent <= 0 || leftPercent >= 100)
                leftPercent = float.NaN;
            return leftPercent;
        }

        private float GetTotalHemoglobinConcentration(FieldDefinition fieldDefinition, object fieldValue)
        {
            var valueType = fieldValue.GetType();

            if (fieldDefinition.IsUnspecified(fieldValue))
                return float.NaN;
            // Example: 1250 gives 12.5. A zero reading is reported as NaN, like an unspecified
            // one.
            float concentration = (ushort)fieldValue / 100f;
            if (concentration == 0)
                return float.NaN;
            return concentration;
        }

        private float GetSaturatedHemoglobinPercent(FieldDefinition fieldDefinition, object fieldValue)
        {
            var valueType = fieldValue.GetType();

            if (fieldDefinition.IsUnspecified(fieldValue))
                return float.NaN;
            // Example: 652 gives 65.2 %, and zero becomes NaN.
            float percent = (ushort)fieldValue / 10f;
            if (percent == 0)
                return float.NaN;
            return percent;
        }

        private float GetGrade(FieldDefinition fieldDefinition, object fieldValue)  // Percent
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Single.NaN;
            // The value is returned unscaled.
            return (short)fieldValue;
        }

        private double GetAltitude(FieldDefinition fieldDefinition, object fieldValue) // Meters
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return Double.NaN;
            // The value is offset and scaled: raw 2500 gives 0 m, 3000 gives 100 m, and 0 gives
            // -500 m. The arithmetic is done in float before widening to double.
            float altitudeMeters = (ushort)fieldValue;
            altitudeMeters = altitudeMeters / 5f - 500;
            return altitudeMeters;
        }

        private ushort GetActivityNumSessions(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return 0;
            return (ushort)fieldValue;
        }

        /// <summary>
        /// Seconds since 1989-12-31 00:00 UTC, plus localOffset when one is set. Example: 86400
        /// gives 1990-01-01 00:00. Unspecified returns MinValue, which callers test so they can
        /// leave their timestamps unset.
        /// </summary>
        private DateTime GetDateTime(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return DateTime.MinValue;
            var ZeroDateTime = new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);
            var newDateTime = ZeroDateTime.AddSeconds((uint)fieldValue);
            if (localOffset != null)
                newDateTime = newDateTime.Add(this.localOffset.Value);
            return newDateTime;
        }

        /// <summary>
        /// The same seconds count is taken as local wall-clock time on this machine and converted
        /// to UTC with that zone's rules. localOffset is not applied. Example: where the zone is
        /// UTC+2 at that date, 86400 gives 1989-12-31 22:00 UTC.
        /// </summary>
        private DateTime GetLocalDateTime(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return DateTime.MinValue;
            var ZeroDateTime = new DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Local);
            var newDateTime = ZeroDateTime.AddSeconds((uint)fieldValue);
            newDateTime = newDateTime.ToUniversalTime();
            return newDateTime;
        }

        /// <summary>
        /// This checks only null and the SINT32 marker, not IsUnspecified. Unboxing needs an int,
        /// so a field read as another base type throws and the message is skipped.
        /// </summary>
        private float GetGeoCoord(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldValue == null)
                return float.NaN;
            if ((int)fieldValue == INVALID_GEO_COORD)
                return float.NaN;
            return (float)((int)fieldValue * geoCoordMultiplier);
        }

        /// <summary>
        /// Units are milliseconds. Example: 90500 gives 1 min 30.5 s. Unspecified becomes zero, not
        /// a missing value.
        /// </summary>
        private TimeSpan GetTimeSpan(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return TimeSpan.Zero;
            return TimeSpan.FromSeconds((uint)fieldValue / 1000.0);
        }

        /// <summary>
        /// For SINT32 fields. Example: -1500 gives -1.5 s.
        /// </summary>
        private TimeSpan GetSignedTimeSpan(FieldDefinition fieldDefinition, object fieldValue)
        {
            if (fieldDefinition.IsUnspecified(fieldValue))
                return TimeSpan.Zero;
            return TimeSpan.FromSeconds((int)fieldValue / 1000.0);
        }

        /// <summary>
        /// These are internal labels that DecodeRecordHeaderType maps header bits onto; the values
        /// are never compared with header bytes.
        /// </summary>
        private enum RecordHeaderType { Definition = 0x00,
    																    Data = 0x01,
    														      CompressedTimestampData = 0x02
                                  };

        /// <summary>
        /// Global message numbers read from definitions. A number not listed still casts and falls
        /// to the default branches.
        /// </summary>
        private enum MessageNums : UInt16
        {
            FILE_ID = 0,
            CAPABILITIES = 1,
            DEVICE_SETTINGS = 2,
            USER_PROFILE = 3,      // Changed to 3 for 2007 from 4 for 2006. Not backwards compatible.  
            HRM_PROFILE = 4,       // Changed to 4 for 2007 from not being used in 2006.  
            ZONES_TARGET = 7,      // Changed to 7 for 2007 from 5 for 2006. Not backwards compatible.  
            HR_ZONE = 8,           // added for 2007  
            POWER_ZONE = 9,        // added for 2007  
            MET_ZONE = 10,         // added for 2007 
            SPORT = 12,

            SESSION = 18,
            LAP = 19,
            RECORD = 20,
            EVENT = 21,

            COMPRESSED_HEADER_TIME_EVENT = 22,

            DEVICE_INFO = 23,

            WORKOUT = 26,
            WORKOUT_STEP = 27,
            SCHEDULE = 28,

            WEIGHT_SCALE = 30,
            COURSE = 31,
            COURSE_POINT = 32,

            TOTALS = 33,

            ACTIVITY = 34,

            SOFTWARE = 35,

            FILE_CAPABILITIES = 37,
            MESG_CAPABILITIES = 38,
            FIELD_CAPABILITIES = 39,  // added for 2007  

            FILE_CREATOR = 49,
            BLOOD_PRESSURE = 51,
            SPEED_ZONE = 53,
            HRV = 78,

            POOL_LENGTH = 101,

            PAD = 105,

            INVALID = 0x7fff
        };

        private enum BaseTypes : byte
        {
            ENUM = 0x00,
            SINT8 = 0x01,
            UINT8 = 0x02,
            SINT16 = 0x83,
            UINT16 = 0x84,
            SINT32 = 0x85,
            UINT32 = 0x86,
            STRING = 0x07,
            FLOAT32 = 0x88,
            FLOAT64 = 0x89,
            UINT8Z = 0x0A,
            UINT16Z = 0x8B,
            UINT32Z = 0x8C,
            BYTE = 0x0D
        };

        private enum FileIdFields : byte
        {
            TYPE = 0,
            MANUFACTURER = 1,
            PRODUCT = 2,
            SERIAL_NUMBER = 3,
            TIME_CREATED = 4,
            NUMBER = 5,
        };

        private enum SessionFields : byte
        {
            EVENT = 0,
            EVENT_TYPE = 1,
            START_TIME = 2,
            START_POSITION_LAT = 3,
            START_POSITION_LONG = 4,
            SPORT = 5,
            SUB_SPORT = 6,
            TOTAL_ELAPSED_TIME = 7,
            TOTAL_TIMER_TIME = 8,
            TOTAL_DISTANCE = 9,           // m
            TOTAL_CYCLES = 10,
            TOTAL_CALORIES = 11,          // kcal
            TOTAL_FAT_CALORIES = 13,      // kcals of fat
            AVG_SPEED = 14,               // m/s
            MAX_SPEED = 15,               // m/s
            AVG_HEART_RATE = 16,          // bpm
            MAX_HEART_RATE = 17,          // bpm
            AVG_CADENCE = 18,             // rpm
            MAX_CADENCE = 19,               // rpm
            AVG_POWER = 20,               // watts
            MAX_POWER = 21,               // watts
            TOTAL_ASCENT = 22,            // m
            TOTAL_DESCENT = 23,           // m
            TOTAL_TRAINING_EFFECT = 24,   // Training Benefit resulting from this session, on scale of 0-50 where 50 is high training benefit. Example: 28 => 2.8 Aerobic training benefit.
            FIRST_LAP_INDEX = 25,         // the index of the first lap in the session.
            NUM_LAPS = 26,                // the number of laps in the session
            EVENT_GROUP = 27,
            TRIGGER = 28,                 // How the session started. 
            NEC_LAT = 29,                 // north east corner.  semicircles
            NEC_LONG = 30,                // north east corner.  semicircles
            SWC_LAT = 31,                 // south west corner.  semicircles
            SWC_LONG = 32,                // south west corner.  semicircles
            NORMALIZED_POWER = 34,        //Time Normalized Power (for peak-power distribution). 
            TRAINING_STRESS_SCORE = 35,   //A measure of intensity and duration TSS Potential Range: 0-1000 TSS Default
            INTENSITY_FACTOR = 36,        //IF Potential Range: 0-19.95 IF Scale: 0.01
            LEFT_RIGHT_BALANCE = 37,      // L
            AVG_STROKE_DISTANCE = 42,     // m/s
            SWIM_STROKE = 43,             // Dominant swim stroke for the session.
            POOL_LENGTH = 44,             // User defined pool length
            POOL_LENGTH_UNIT = 46,        // Unit to use for pool length
            NUM_ACTIVE_LENGTHS = 47,      // Number of active pool lengths
            MIN_HEART_RATE = 64,          // bpm
            TIMESTAMP = 253,  // uint32 Time	
            MESSAGE_INDEX = 254 // Session index, 0-n
        };

        private enum SessionTriggerType : byte
        {
            ACTIVITY_END = 0,
            MANUAL,
            AUTO_MULTI_SPORT,
            FITNESS_EQUIPMENT
        };

        private enum SubSportType : byte
        {
            GENERIC = 0,
            TREADMILL,
            STREET,
            TRAIL,
            TRACK,
            SPIN,
            INDOOR_CYCLING,
            ROAD = 7,
            MOUNTAIN,
            DOWNHILL,
            RECUMBENT,
            CYCLOCROSS,
            HAND_CYCLING,
            TRACK_CYCLING,
            INDOOR_ROWING = 14,
            ELLIPTICAL,
            STAIR_CLIMBING,
            LAP_SWIMMING,
            OPEN_WATER,
            ALL = 254,
            UNSPECIFIED = 255
        };

        private enum LapFields : byte
        {
            EVENT = 0,
            EVENT_TYPE = 1,
            START_TIME = 2,            // utc timestamp
            START_POSITION_LAT = 3,    // semicircles 
            START_POSITION_LONG = 4,   // semicircles 
            END_POSITION_LAT = 5,      // semicircles 
            END_POSITION_LONG = 6,     // semicircles 
            TOTAL_ELAPSED_TIME = 7,    // seconds
            TOTAL_TIMER_TIME = 8,      // seconds
            TOTAL_DISTANCE = 9,        // m
            TOTAL_CYCLES = 10,          // cycles (steps * 2 or revs)
            TOTAL_CALORIES = 11,       // calories
            TOTAL_FAT_CALORIES = 12,   // fat kcal
            AVG_SPEED = 13,            // m/s
            MAX_SPEED = 14,            // m/s
            AVG_HEART_RATE = 15,       // bpm
            MAX_HEART_RATE = 16,       // bpm
            AVG_CADENCE = 17,          // rpm (cycles * 2 or rev ... or strides per minute)
            MAX_CADENCE = 18,          // rpm (cycles * 2 or rev ... or strides per minute)
            AVG_POWER = 19,            // watts
            MAX_POWER = 20,            // watts
            TOTAL_ASCENT = 21,         // meters
            TOTAL_DESCENT = 22,        // meters
            INTENSITY = 23,
            LAP_TRIGGER = 24,
            SPORT = 25,
            EVENT_GROUP = 26,
            NEC_LAT = 27,              // north east corner.  semicircles
            NEC_LONG = 28,             // north east corner.  semicircles
            SWC_LAT = 29,              // south west corner.  semicircles
            SWC_LONG = 30,             // south west corner.  semicircles
            NUM_LENGTHS = 32,          // # of lengths of swim pool
            NORMALIZED_POWER = 33,     // Normalized Power (for peak-power distribution). 
            LEFT_RIGHT_BALANCE = 34,
            FIRST_LENGTH_INDEX = 35,        // Index of the first pool length.
            AVG_STROKE_DISTANCE = 37,
            SWIM_STROKE = 38,
            SUB_SPORT = 39,
            NUM_POOL_LENGTHS = 40,     // # number of active pool lengths
            TIMESTAMP = 253,           // uint32 corrected timestamp 
            MESSAGE_INDEX = 254,       // 0 - N
        };

        private enum LapTrigger : byte
        {
            MANUAL = 0,
            TIME = 1,
            DISTANCE = 2,
            POSITION_START = 3,
            POSITION_LAP = 4,
            POSITION_WAYPOINT = 5,
            POSITION_MARKED = 6,
            SESSION_END = 7,
            FITNESS_EQUIPMENT = 8
        };

        private enum ActivityFields : byte
        {
            TOTAL_TIMER_TIME = 0,
            NUM_SESSIONS = 1,
            TYPE = 2,
            EVENT = 3,
            EVENT_TYPE = 4,
            LOCAL_TIMESTAMP = 5,
            EVENT_GROUP = 6,

            TIMESTAMP = 253
        };

        private enum RecordFields : byte
        {
            POSITION_LAT = 0,
            POSITION_LONG = 1,
            ALTITUDE = 2,
            HEART_RATE = 3,
            CADENCE = 4,            // rpm
            DISTANCE = 5,           // m
            SPEED = 6,              // m/s
            POWER = 7,              // watts
            COMPRESSED_SPEED_DISTANCE = 8,
            GRADE = 9,              // percent
            RESISTANCE = 10,        // rel
            TIME_FROM_COURSE = 11,  // secs?
            CYCLE_LENGTH = 12,      // meters
            TEMPERATURE = 13,       // degree C
            SPEED_1S = 17,          // m/s*100
            CYCLES = 18,            // steps or revs
            TOTAL_CYCLES = 19,      // steps or revs
            COMPRESSED_ACCUMULATED_POWER = 28,
            ACCUMULATED_POWER = 29,
            LEFT_RIGHT_BALANCE = 30,
            VERTICAL_OSCILLATION = 39,
            GROUND_CONTACT_TIME = 41,
            TOTAL_HEMOGLOBIN_CONC = 54,
            SATURATED_HEMOGLOBIN_PERCENT = 57,
            TIMESTAMP = 253
        };

        private enum EventFields : byte
        {
            EVENT = 0,
            EVENT_TYPE = 1,
            DATA16 = 2,
            DATA = 3,
            EVENT_GROUP = 4,
            TIMESTAMP = 253
        };

        private enum WeightScaleFields : byte
        {
            WEIGHT = 0,          // UINT16  0.01kg
            PERCENT_FAT = 1,         // UINT 0.01%
            PERCENT_HYDRATION = 2,
            VICERAL_FAT_MASS = 3,
            BONE_MASS = 4,
            MUSCLE_MASS = 5,
            BASAL_MET = 7,
            PHYSIQUE_RATING = 8,
            ACTIVE_MET = 9,
            METABOLIC_AGE = 10,
            VICERAL_FAT_RATING = 11,
            USER_PROFILE_INDEX = 12,
            TIMESTAMP = 253
        }

        private enum DeviceInfoFields : byte
        {
            DEVICE_INDEX = 0,
            DEVICE_TYPE = 1,
            MANUFACTURER = 2,
            SERIAL_NUMBER = 3,
            PRODUCT = 4,
            SOFTWARE_VERSION = 5,
            HARDWARE_VERSION = 6,
            BATTERY_VOLTAGE = 10,
            BATTERY_STATUS = 11,
            TIMESTAMP = 253
        }

        private enum ActivityTypes : byte
        {
            MANUAL = 0,
            AUTO_MULTI_SPORT = 1
        }

        private enum PoolLengthFields : byte
        {
            EVENT = 0,
            EVENT_TYPE = 1,
            START_TIME = 2,
            TOTAL_ELAPSED_TIME = 3,
            TOTAL_TIMER_TIME = 4,
            TOTAL_STROKES = 5,
            AVG_SPEED = 6,
            SWIM_STROKE = 7,
            AVG_SWIMMING_CADENCE = 9,
            EVENT_GROUP = 10,
            TOTAL_CALORIES = 11,
            LENGTH_TYPE = 12,

            TIMESTAMP = 253,
            MESSAGE_INDEX = 254,
        }
    }
}
