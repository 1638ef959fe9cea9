using System;

namespace Edge.Common.Dates
{
	[Serializable]
	public class DateTimeWithZone:ICloneable
	{

		private int _zoneUTC;//Time zone ex: IST is UTC +5:30 TimewithZone saves this as 5

		//Internal variable this is the only DateTime instance variable used
		//this always sotres the time in UTC
		private DateTime _dateTimeUTC = DateTime.UtcNow; 
		
		//Public property for timezone
		public int Timezone
		{
			get
			{
				return _zoneUTC;
			}
		}

		//Public Property to return UTC datetime
		public DateTime DateTimeUTC
		{
			get 
			{ 
				return _dateTimeUTC;
			}
		}

		//Public Property to return datetime in the given timezone
		public DateTime DateTimeInZone
		{
			get
			{
				return new DateTime(_dateTimeUTC.AddHours(_zoneUTC).Ticks,
					DateTimeKind.Unspecified);
			}
		}

		//Public Property to return Local datetime from the Given UTC datetime
		public DateTime DateTimeLocal
		{
			get
			{
				return _dateTimeUTC.ToLocalTime();
			}
		}

		//Property to return now with local time zone
		public static DateTimeWithZone Now
		{
			get
			{
				return new DateTimeWithZone(DateTime.UtcNow,GetLocalTimeZone());
			}
		}

		//Public Property to return the ticks of the datetime in the given timezone
		public long Ticks
		{
			get
			{
				return DateTimeInZone.Ticks;
			}
		}

		#region Constructors

		/// <summary>
		/// Default constructor creates instance with UTC now
		/// </summary>
		public DateTimeWithZone()
		{
			_dateTimeUTC = DateTime.UtcNow;
			_zoneUTC = 0;
		}

		/// <summary>
		/// Takes the number of ticks and breaks to a date and 
		/// time instance
		/// </summary>
		/// <param name="ticks">no of ticks</param>
		public DateTimeWithZone(long ticks)
		{
			//convert to time to UTC time
			_dateTimeUTC = new DateTime(ticks).ToUniversalTime();
			_zoneUTC = GetLocalTimeZone(new DateTime(ticks));
		}

		/// <summary>
		/// Recommended. Accepts DateTime instance along with timezone 
		/// information. TimeZone must be in UTCHours. ex: IST =+5.30 
		/// </summary>
		/// <param name="dateTime">date time to be stored</param>
		/// <param name="timezone">timeZone (in hours)</param>
		public DateTimeWithZone(DateTime dateTime,int timezone)
		{
			//parameter checking
			if(dateTime.Kind == DateTimeKind.Utc)
				_dateTimeUTC =dateTime;
			else
				_dateTimeUTC = dateTime.AddHours(-timezone);
			
			//Time zone is time difference from UTC in hours Eg IST = +5:30
			_zoneUTC = timezone;
		}

		/// <summary>
		/// Constructor accepts DateTime to store and gets 
		/// the information needed for Timezone from the operating system.
		/// </summary>
		/// <param name="dateTime">dateTime to store</param>
		public DateTimeWithZone(DateTime dateTime)
		{
			//save datetime field as UTC time 
			//utc is used because it removes any ambiguity associated with different
			//time zones
			if (dateTime.Kind == DateTimeKind.Utc) 
			{
				_dateTimeUTC = dateTime;
				//time zone will be zero as datetime field always stores utc
				_zoneUTC = 0; 
			}
			else
			{
				//convert to ToUniversalTime to find the UTC
				_dateTimeUTC = dateTime.ToUniversalTime();

				/*
				 * Following code snippet was really simple to find the 
				 * timezone of a particular location
				 */
                _zoneUTC = GetLocalTimeZone(dateTime);
			}
		}

		/*
		 * Following overloaded constructors are just minor extensions to existing 
		 * constructors for ease of creation and intitalisation
		 */
		/// <summary>
		/// Constructor Accepts a String and a bool. If the bool is true then 
		/// the string will be parsed with the timezone embedded (will be interpreted
		/// as UTC when given false). 
		/// </summary>
		/// <param name="date">a string eg:Jan 1 2004 10:30:00 AM +05:30.</param>
		/// <param name="useLocalZone">when true will use the local 
        /// timezone for the current machine 
        /// 
        /// when false it will use the utc value.</param>
		public DateTimeWithZone(string date, bool useLocalZone): this(DateTime.Parse(date).ToUniversalTime(),
			useLocalZone?GetLocalTimeZone(DateTime.Parse(date)):0)
		{
		}

		/// <summary>
		/// Contructor accepts a date string with timezone information.Timezone 
		/// must be in one of the followwing forms "+ hh:mm or -hh:mm or Z
		/// </summary>
		/// <param name="date">date time as string ex: Jan 1 2004 10:00AM+05:30</param>
		public DateTimeWithZone(string date)
		{
			if(date == String.Empty)
			{
				_dateTimeUTC = DateTime.MinValue;
				_zoneUTC = 0;
				return;
			}
			if(date[date.Length-1] == 'Z')
			{
				_dateTimeUTC = DateTime.Parse(date).ToUniversalTime();
				_zoneUTC = 0;
			}
			else 
			{
                int idx = date.LastIndexOfAny("+-".ToCharArray());
				//sanity check to verify the timezone modifier is a sign, two hour digits
				//and a ':' separator
				if(idx == -1 || idx + 3 >= date.Length || (!date[idx+3].Equals(':')))	
				{
					throw new TimeZoneInvalidException();
				}
				else 
				{
					_dateTimeUTC = DateTime.Parse(date).ToUniversalTime();
                    _zoneUTC = int.Parse(date.Substring(date.LastIndexOf(":")-3,3));
				}
			}
		}
		#endregion Constructors

		#region Static Functions

		/// <summary>
        /// Parses string and returns DateTimeWithZone
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static DateTimeWithZone Parse(string date)
		{
			try 
			{
				return new DateTimeWithZone(date);

			}
			catch (Exception tzie)
			{
				if(tzie.Message == "Date string contains invalid timezone information")
					return new DateTimeWithZone(date,true); 
				else
					throw tzie;
			}
		}
		#endregion

		#region Instance Methods
		/// <summary>
		/// A sortable version of  the dataet
		/// </summary>
		/// <returns></returns>
		public string ToStringSortable()
		{
			string strZone=String.Empty;
			if(_zoneUTC>=0)
				strZone+="+";
			strZone +=_zoneUTC.ToString();
			if(_zoneUTC <10&& _zoneUTC >-10)
				strZone=strZone.Insert(1,"0");

			strZone+=":00";
            return DateTimeInZone.ToString("s")+strZone;
		}

        /// <summary>
        /// Returns TimeWithZone in the default format
        /// </summary>
        /// <returns></returns>
        public override string ToString()
		{
			return DateTimeInZone.ToString();
		}

        /// <summary>
        /// Retunrs TimeWithZone in given format
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public string ToString(System.IFormatProvider provider) 
		{
			return DateTimeInZone.ToString(provider);
		}

        /// <summary>
        /// Returns TimeWithZone in given format
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        public string ToString(string format) 
		{
			return DateTimeInZone.ToString(format);
		}

        /// <summary>
        /// Returns TimeWithZone in given format
        /// </summary>
        /// <param name="format"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
		public string ToString(string format, System.IFormatProvider provider) 
		{
			return DateTimeInZone.ToString(format, provider);
		}

		/// <summary>
		/// calls DateTime's ToLongDateString and returns result.
		/// </summary>
		/// <returns></returns>
		public string ToLongDateString() 
		{
			return DateTimeInZone.ToLongDateString();
		}

		/// <summary>
		/// calls DateTime's ToLongTimeString and returns result.
		/// </summary>
		/// <returns></returns>
		public string ToLongTimeString() 
		{
			return DateTimeInZone.ToLongTimeString();
		}

		/// <summary>
		/// calls DateTime's ToShortDateString and returns result.
		/// </summary>
		/// <returns></returns>
		public string ToShortDateString() 
		{
			return DateTimeInZone.ToShortDateString();
		}


		/// <summary>
		/// calls DateTime's ToShortTimeString and returns result.
		/// </summary>
		/// <returns></returns>
		public string ToShortTimeString() 
		{
			return DateTimeInZone.ToShortTimeString();
		}

		/// <summary>
		/// Adds given number of milliseconds to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="value">milli seconds to be added</param>
		/// <returns>Date after addition</returns>
		public DateTimeWithZone AddMilliseconds(double value) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddMilliseconds(value), 
				_zoneUTC);
		}

		/// <summary>
		/// Adds given number of seconds to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="value">seconds to be added</param>
		/// <returns>Date after addition</returns>
		public DateTimeWithZone AddSeconds(double value) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddSeconds(value), 
				_zoneUTC);
		}

		/// <summary>
		/// Adds given number of minutes to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="value">minutes to be added</param>
		/// <returns>Date after addition</returns>
		public DateTimeWithZone AddMinutes(double value) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddMinutes(value), 
				_zoneUTC);
		}


		/// <summary>
		/// Adds given number of hours to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="value">hours to be added</param>
		/// <returns>Date after addition</returns>		
		public DateTimeWithZone AddHours(double value) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddHours(value), _zoneUTC);
		}

		/// <summary>
		/// Adds given number of days to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="value">days to be added</param>
		/// <returns></returns>
		public DateTimeWithZone AddDays(double value) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddDays(value), _zoneUTC);
		}

		/// <summary>
		/// Adds given number of months to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="months">months to be added</param>
		/// <returns>Date after addition</returns>
		public DateTimeWithZone AddMonths(int months) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddMonths(months), _zoneUTC);
		}

		/// <summary>
		/// Adds given number of years to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="value">years to be added</param>
		/// <returns>Date after addition</returns>
		public DateTimeWithZone AddYears(int value) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddYears(value), _zoneUTC);
		}

		/// <summary>
		/// Adds given number of ticks to the time stored and returns stored date as it should be in that country.
		/// </summary>
		/// <param name="value">ticks to be added</param>
		/// <returns>Date after addition</returns>
		public DateTimeWithZone AddTicks(long value) 
		{
			return new DateTimeWithZone(DateTimeInZone.AddTicks(value), _zoneUTC);
		}

		/// <summary>
		/// Adds given time span to the time stored and returns stored date as it should be in that country.
		/// </summary>
		public DateTimeWithZone Add(TimeSpan value) 
		{
			return new DateTimeWithZone(DateTimeInZone.Add(value), _zoneUTC);
		}

		#endregion  Instance Methods


        #region Static Methods
        /// <summary>
        /// ==Operator for DateTimeWithZone type
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool operator ==(DateTimeWithZone a, DateTimeWithZone b)
        {
            if (a as object == b as object)
                return true;
            if (a as object == null || b as object == null)
                return false;

            return ((a as object).Equals(b as object));
        }


        /// <summary>
        /// !=Operator for DateTimeWithZone type
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static bool operator !=(DateTimeWithZone a, DateTimeWithZone b)
        {
            return ! (a == b);
        }


        /// <summary>
        /// Equals method for default type
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj is DateTimeWithZone)
            {
                DateTimeWithZone ob = (DateTimeWithZone)obj;
                return DateTimeUTC == ob.DateTimeUTC;
            }
            else if (obj is DateTime)
            {
                DateTimeWithZone ob = new DateTimeWithZone((DateTime)obj);
                return DateTimeUTC == ob.DateTimeUTC;
            }

            return false;
        }

        /// <summary>
        /// Override for hash algo
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return DateTimeUTC.GetHashCode();
        }

        public static bool operator <(DateTimeWithZone a, DateTimeWithZone b)
        {
            if (a == null || b == null)
                throw new NullReferenceException("An argument is null");

            return (a.DateTimeUTC < b.DateTimeUTC);
        }

        public static bool operator >=(DateTimeWithZone a, DateTimeWithZone b)
        {
            return !(a < b);
        }

        public static bool operator >(DateTimeWithZone a, DateTimeWithZone b)
        {
            if (a == null || b == null)
                throw new NullReferenceException("An argument is null");

            return (a.DateTimeUTC > b.DateTimeUTC);
        }

        public static bool operator <=(DateTimeWithZone a, DateTimeWithZone b)
        {
            return !(a > b);
        }
        #endregion //Static Methods

        #region Transformations and cloning

        public static implicit operator DateTimeWithZone(DateTime dateTime)
        {
            return new DateTimeWithZone(dateTime);
        }


        public static implicit operator DateTime(DateTimeWithZone dateTime)
        {
            return dateTime.DateTimeInZone;
        }



        /// <summary>
        /// Clone method, returns interface pointer of certain member type
        /// </summary>
        /// <returns></returns>
        object ICloneable.Clone() {
				return Clone();
        }


        public DateTimeWithZone Clone()
        {
            DateTimeWithZone cl = new DateTimeWithZone();
            cl._dateTimeUTC = this._dateTimeUTC;
            cl._zoneUTC = this._zoneUTC;
            return cl;
        }

        #endregion //Transformations and cloning

        private static int GetLocalTimeZone(DateTime? at = null)
        {
            return TimeZone.CurrentTimeZone.GetUtcOffset(at ?? DateTime.Now).Hours;
        }
    }
}
