/*
 * Runs one date or time operation for a datetime tag and stores the result in the shell's VarTable
 * under the tag's "name" attribute. ParseXml picks a handler from the "method" attribute. Each
 * handler resolves the "ref" variable through shell.GetVar and coerces it to DateTime, or to
 * TimeSpan for the total methods, before computing. A failed lookup is reported with ThrowError
 * and then Error is returned; a failed conversion returns shell.Error's result instead. compareTo
 * produces a TimeSpan that the total methods can read back through "ref", so those tags are meant
 * to be chained in that order.
 */
using System;
using System.Xml;

namespace XMLS
{
	/// <summary>
	/// This XmlNode respnsible for DataTime method to value.
	/// </summary>
	public class XMLSTagDatetime
	{
		//ParseXml
		public static XMLSRun ParseXml(XMLSShell shell,XmlNode node)
		{
			// The method keys are matched case-sensitively and exactly as spelled here, so a tag
			// must use, for example, "milliSecond" or "totayDays" verbatim.
			switch(((XmlElement)node).GetAttribute("method"))
			{
				case "now":       return TagMethodNow(shell,node);
				case "format":    return TagMethodFormat(shell,node);
				case "year" :     return TagMethodYear(shell,node);
				case "month" :    return TagMethodMonth(shell,node);
				case "day" :      return TagMethodDay(shell,node);
				case "hour" :     return TagMethodHour(shell,node);
				case "minute" :   return TagMethodMinute(shell,node);
				case "second" :   return TagMethodSecond(shell,node);
				case "milliSecond" :return TagMethodMillisecond(shell,node);
				case "addYears":  return TagMethodAddYears(shell,node);
				case "addMonths": return TagMethodAddMonths(shell,node);
				case "addDays":   return TagMethodAddDays(shell,node);
				case "addHours":  return TagMethodAddHours(shell,node);
				case "addMinutes":return TagMethodAddMinutes(shell,node);
				case "addSeconds":return TagMethodAddSeconds(shell,node);
				case "addMilliSeconds":return TagMethodAddMilliseconds(shell,node);
				case "compareTo": return TagMethodCompareTo(shell,node);
				case "totayDays":   return TagMethodTotalDays(shell,node);
				case "totayHours":  return TagMethodTotalHours(shell,node);
				case "totayMinutes":return TagMethodTotalMinutes(shell,node);
				case "totaySeconds":return TagMethodTotalSeconds(shell,node);
				case "totayMilliSeconds":return TagMethodTotalMilliseconds(shell,node);
				// An unknown or missing method is not an error: nothing is written to VarTable and
				// execution simply continues.
				default:return XMLSRun.Continue;
			}
		}
		public static XMLSRun TagMethodNow(XMLSShell shell,XmlNode node)
		{
			// The value is stored as a boxed DateTime, so later tags that read it take the cheap
			// "is DateTime" branch instead of converting.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = DateTime.Now;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodYear(XMLSShell shell,XmlNode node)
		{
			// "ref" holds a variable name, not a literal date; the value comes from whatever
			// shell.GetVar resolves for that name.
			string refn = ((XmlElement)node).GetAttribute("ref");
			DateTime refValue;
			object refObj;
			// A missing variable and an unconvertible one are reported with different error codes,
			// VAR_NOT_EXISTS here and VAR_BAD below, so callers can tell the two cases apart.
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					// Convert.ToDateTime parses strings with the current culture and throws for
					// types such as int that have no date conversion; the catch turns any of these
					// into VAR_BAD rather than letting the exception escape.
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			// Stores the year as an int, not as a date.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.Year;
			return XMLSRun.Continue;

		}
		public static XMLSRun TagMethodMonth(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			DateTime refValue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			// Stores the month as an int from 1 to 12.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.Month;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodMinute(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			DateTime refValue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			// Stores the minute as an int from 0 to 59.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.Minute;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodSecond(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			DateTime refValue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.Second;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodMillisecond(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			DateTime refValue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			// Stores only the millisecond part, 0 to 999, not the total milliseconds of the date.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.Millisecond;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodHour(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			DateTime refValue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			// Stores the hour on a 24-hour clock, 0 to 23.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.Hour;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodDay(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			DateTime refValue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			// Stores the day of the month, 1 to 31, not the day of the week or year.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.Day;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodFormat(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			// The "toString" attribute is a .NET DateTime format string; when it is absent
			// GetAttribute returns an empty string, which ToString treats like the general format.
			string toStr = ((XmlElement)node).GetAttribute("toString");
			DateTime refValue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue = Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;
			// The result is a string formatted with the current culture, so for example
			// "yyyy-MM-dd" yields a zero-padded year-month-day text.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.ToString(toStr);
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodAddYears(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			// "value" names the offset to add; unlike "ref" it goes through GetValueInteger
			// because AddYears takes a whole int.
			string ValueStr = ((XmlElement)node).GetAttribute("value");
			DateTime refValue;
			int value;
			object obj;
			if(!shell.GetVar(refn,out obj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(obj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(obj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)obj;

			// Any false return from GetValueInteger is reported as VAR_NOT_EXISTS, including the
			// case where the offset exists but does not resolve to an integer.
			if (!shell.GetValueInteger(ValueStr,out value))
			{
				shell.ThrowError(node,"value:"+ValueStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			// AddYears keeps the month and day where possible and clamps otherwise; adding 1 year
			// to February 29 gives February 28 of the next year.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] 
				= refValue.AddYears(value);
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodAddDays(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			string ValueStr = ((XmlElement)node).GetAttribute("value");
			DateTime refValue;
			double value;
			object obj;
			if(!shell.GetVar(refn,out obj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(obj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(obj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)obj;

			// The offset is read as a raw object and converted below, so fractional values are
			// allowed here, unlike for years and months.
			if (!shell.GetVar(ValueStr,out obj))
			{
				shell.ThrowError(node,"value:"+ValueStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				value = Convert.ToDouble(obj);
			}
			catch
			{
				return shell.Error(node,"value:"+ValueStr,XError.VAR_BAD);
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")] 
				= refValue.AddDays(value);
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodAddHours(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			string ValueStr = ((XmlElement)node).GetAttribute("value");
			DateTime refValue;
			double value;
			object obj;
			if(!shell.GetVar(refn,out obj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(obj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(obj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)obj;

			if (!shell.GetVar(ValueStr,out obj))
			{
				// This error carries the bare value name, without the "value:" prefix used by the
				// other handlers.
				shell.ThrowError(node,ValueStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				value = Convert.ToDouble(obj);
			}
			catch
			{
				return shell.Error(node,"value:"+ValueStr,XError.VAR_BAD);
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")] 
				= refValue.AddHours(value);
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodAddMinutes(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			string ValueStr = ((XmlElement)node).GetAttribute("value");
			DateTime refValue;
			double value;
			object obj;
			if(!shell.GetVar(refn,out obj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(obj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(obj);
				}
				catch
				{
					// This error carries the bare ref name, without the "ref:" prefix.
					return shell.Error(node,refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)obj;

			if (!shell.GetVar(ValueStr,out obj))
			{
				shell.ThrowError(node,"value:"+ValueStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				value = Convert.ToDouble(obj);
			}
			catch
			{
				// This error also carries the bare value name without a prefix.
				return shell.Error(node,ValueStr,XError.VAR_BAD);
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")] 
				= refValue.AddMinutes(value);
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodAddMonths(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			string ValueStr = ((XmlElement)node).GetAttribute("value");
			DateTime refValue;
			int value;
			object obj;
			if(!shell.GetVar(refn,out obj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(obj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(obj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)obj;

			// Months also need an integer, because AddMonths takes an int.
			if (!shell.GetValueInteger(ValueStr,out value))
			{
				shell.ThrowError(node,"value:"+ValueStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}

			// AddMonths clamps to the end of the target month; January 31 plus 1 month gives the
			// last day of February.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] 
				= refValue.AddMonths(value);
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodAddSeconds(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			string ValueStr = ((XmlElement)node).GetAttribute("value");
			DateTime refValue;
			double value;
			object obj;
			if(!shell.GetVar(refn,out obj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(obj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(obj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)obj;

			if (!shell.GetVar(ValueStr,out obj))
			{
				shell.ThrowError(node,ValueStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				value = Convert.ToDouble(obj);
			}
			catch
			{
				return shell.Error(node,"value:"+ValueStr,XError.VAR_BAD);
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")] 
				= refValue.AddSeconds(value);
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodAddMilliseconds(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			string ValueStr = ((XmlElement)node).GetAttribute("value");
			DateTime refValue;
			double value;
			object obj;
			if(!shell.GetVar(refn,out obj))
			{
				// Unlike the other handlers, this one reports a missing ref without the "ref:"
				// prefix.
				shell.ThrowError(node,refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(obj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(obj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)obj;

			if (!shell.GetVar(ValueStr,out obj))
			{
				shell.ThrowError(node,"value:"+ValueStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			try
			{
				value = Convert.ToDouble(obj);
			}
			catch
			{
				return shell.Error(node,"value:"+ValueStr,XError.VAR_BAD);
			}

			shell.VarTable[((XmlElement)node).GetAttribute("name")] 
				= refValue.AddMilliseconds(value);
			return XMLSRun.Continue;
		}
		//CompareTo
		public static XMLSRun TagMethodCompareTo(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			// "data" names the second date; it goes through the same lookup and conversion as
			// "ref", and its errors are tagged "data:".
			string dataStr = ((XmlElement)node).GetAttribute("data");
			DateTime refValue,tovalue;
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					refValue=Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
				}
			}
			else
				refValue = (DateTime)refObj;

			// refObj is reused for the second lookup, so the first value must already be copied
			// into refValue at this point.
			if(!shell.GetVar(dataStr,out refObj))
			{
				shell.ThrowError(node,"data:"+dataStr,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is DateTime))
			{
				try
				{
					tovalue=Convert.ToDateTime(refObj);
				}
				catch
				{
					return shell.Error(node,"data:"+dataStr,XError.VAR_BAD);
				}
			}
			else
				tovalue = (DateTime)refObj;


			// The result is a TimeSpan, ref minus data, and it is negative when ref is the earlier
			// date. For example, ref 10:00 minus data 08:30 gives 01:30:00. Despite the method's
			// name, the result is this span, not a -1/0/1 comparison.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue-tovalue;
			return XMLSRun.Continue;
		}
		//calculate
		public static XMLSRun TagMethodTotalDays(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			// This zero span is only a default; every path that reaches the store overwrites it.
			TimeSpan refValue = new TimeSpan();
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				// This error carries the bare ref name, without the "ref:" prefix.
				shell.ThrowError(node,refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is TimeSpan))
			{
				DateTime refDate;
				if(!(refObj is DateTime))
				{
					try
					{
						refDate=Convert.ToDateTime(refObj);
					}
					catch
					{
						return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
					}
				}
				else
					refDate = (DateTime)refObj;
				// A date becomes the span elapsed since DateTime.MinValue, so the result counts
				// from the start of the calendar, not from any reference date. For example,
				// MinValue plus 12 hours gives TotalDays 0.5.
				refValue = new TimeSpan(refDate.Ticks);
			}
			else
				refValue = (TimeSpan)refObj;

			// TotalDays is a double and keeps the fraction; a span of 1 day 6 hours gives 1.25.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.TotalDays;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodTotalHours(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			TimeSpan refValue = new TimeSpan();
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is TimeSpan))
			{
				DateTime refDate;
				if(!(refObj is DateTime))
				{
					try
					{
						refDate=Convert.ToDateTime(refObj);
					}
					catch
					{
						return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
					}
				}
				else
					refDate = (DateTime)refObj;
				refValue = new TimeSpan(refDate.Ticks);
			}
			else
				refValue = (TimeSpan)refObj;

			// A span of 01:30:00 gives 1.5.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.TotalHours;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodTotalMilliseconds(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			TimeSpan refValue = new TimeSpan();
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is TimeSpan))
			{
				DateTime refDate;
				if(!(refObj is DateTime))
				{
					try
					{
						refDate=Convert.ToDateTime(refObj);
					}
					catch
					{
						return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
					}
				}
				else
					refDate = (DateTime)refObj;
				refValue = new TimeSpan(refDate.Ticks);
			}
			else
				refValue = (TimeSpan)refObj;

			// A span of 01:30:00 gives 5,400,000.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.TotalMilliseconds;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodTotalMinutes(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			TimeSpan refValue = new TimeSpan();
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is TimeSpan))
			{
				DateTime refDate;
				if(!(refObj is DateTime))
				{
					try
					{
						refDate=Convert.ToDateTime(refObj);
					}
					catch
					{
						return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
					}
				}
				else
					refDate = (DateTime)refObj;
				refValue = new TimeSpan(refDate.Ticks);
			}
			else
				refValue = (TimeSpan)refObj;

			// A span of 01:30:00 gives 90.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.TotalMinutes;
			return XMLSRun.Continue;
		}
		public static XMLSRun TagMethodTotalSeconds(XMLSShell shell,XmlNode node)
		{
			string refn = ((XmlElement)node).GetAttribute("ref");
			TimeSpan refValue = new TimeSpan();
			object refObj;
			if(!shell.GetVar(refn,out refObj))
			{
				shell.ThrowError(node,"ref:"+refn,XError.VAR_NOT_EXISTS);
				return XMLSRun.Error;
			}
			else if(!(refObj is TimeSpan))
			{
				DateTime refDate;
				if(!(refObj is DateTime))
				{
					try
					{
						refDate=Convert.ToDateTime(refObj);
					}
					catch
					{
						return shell.Error(node,"ref:"+refn,XError.VAR_BAD);
					}
				}
				else
					refDate = (DateTime)refObj;
				refValue = new TimeSpan(refDate.Ticks);
			}
			else
				refValue = (TimeSpan)refObj;

			// A span of 01:30:00 gives 5400, and a negative span from compareTo gives a negative
			// total.
			shell.VarTable[((XmlElement)node).GetAttribute("name")] = refValue.TotalSeconds;
			return XMLSRun.Continue;
		}
	}
}
