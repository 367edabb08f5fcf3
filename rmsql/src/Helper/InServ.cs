/*
 * Queries InServ storage systems through command pipes on a LocalObject and an SQLObject and
 * checks their text output. One check compares the system serial number seen locally with the one
 * seen from the remote host. Another reads the reported version and requires at least 2.2.3, and a
 * third looks for a product in the license list. Each returns a Boolean and logs its steps.
 */
using System;
using vcdbaPSlib;

namespace rmsql.Helper
{
   class InServ
   {
      public static Boolean Inservecheck(SQLObject SQLObj, LocalObject LocalObj)
      {
          Logger.Write(RmsShared.log, "<<Inservecheck>>");
          Logger.Write(RmsShared.log, "InServ Checking...");
          // After splitting the showsys output on commas and newlines, the serial is the field
          // that follows the first field containing Number. It is kept untrimmed, so both sides
          // must format it identically to match.
          String temps = LocalObj.PipeExecute(" showsys -d ");
          String templs;
          char[] delimiters = new char[] { ',', '\n' };
          String[] splits = temps.Split(delimiters);
          String nLoc = "";
          String nRem = "";
          int i;
          for (i = 0; i < splits.Length; i++)
          {
             if (splits[i].Trim().Equals(""))
                continue;
             if (splits[i].Contains("Number"))
             {
                // If no field contains Number, nLoc stays empty and the check below fails.
                nLoc = splits[i + 1];
                break;
             }
          }
          Logger.Write(RmsShared.log, " local serial number: " + nLoc);
          // The remote output goes through the same parsing via SQLObj, so both values come from
          // one parser.
          templs = SQLObj.PipeExecute(" showsys -d ");
          String[] splitr = templs.Split(delimiters);
          for (i = 0; i < splitr.Length; i++)
          {
             if (splitr[i].Trim().Equals(""))
                continue;

             if (splitr[i].Contains("Number"))
             {
                nRem = splitr[i + 1];
                break;
             }
          }

          Logger.Write(RmsShared.log, " remote serial number: " + nRem);

          // An empty serial (no "Number" field in the output) fails the check.
          if (!nLoc.Equals("") && nLoc.Equals(nRem))
          {
              Logger.Write(RmsShared.log, "PASSED!!\n");
              return true;
          }
          else
          {
             Logger.Write(RmsShared.log, "InServ Checking...FAILED!!\n",Logger.ERROR);
             Logger.Write(RmsShared.log, "\nYou are trying to access an InServ that's out of your reach\n\n", Logger.ERROR);
             return false;

          }

       }

      public static Boolean InserveLevelcheck(SQLObject SQLObj, ref String version)
      {
          Logger.Write(RmsShared.log, "<<Inservelevelcheck>>");
          Logger.Write(RmsShared.log, "Inserv Inform Level Checking...",Logger.ERROR);
          String temps = SQLObj.PipeExecute(" showversion ");

          // Spaces, tabs and newlines split the output into words, and empty words are skipped
          // without being counted.
          char[] delimiters = new char[] { ' ', '\t', '\n' };
          String[] splits = temps.Split(delimiters);
          int count = 0;
          Boolean valid = false;

          Logger.Write(RmsShared.log, "Out:[" + temps + "]");

          // version is cleared first, so the caller sees an empty string when no word follows the
          // one containing version.
          version = "";
          for (int i = 0; i < splits.Length; i++)
          {
             if (splits[i].Trim().Equals(""))
                continue;

             // The first word containing version counts as 1 and the next non-empty word as 2,
             // which is taken as the version: 'Release version 2.3.1' gives 2.3.1.
             if (splits[i].Contains("version"))
             {
                valid = true;
             }

             if (valid)
             {
                count++;
                if (count == 2)
                {
                   version = splits[i];
                   break;
                }
             }
          }
          Logger.Write(RmsShared.log, "version: " + version);

          // Compared as a version number, so "2.10.0" ranks above "2.2.3"; an empty version fails.
          Version level;
          if (Version.TryParse(version, out level) && level >= new Version(2, 2, 3))
          {
              Logger.Write(RmsShared.log, "PASSED!!\n",Logger.ERROR);
              return true;
          }
          else
          {
              Logger.Write(RmsShared.log, "FAILED!!\n",Logger.ERROR);
              return false;
          }

      }

      public static Boolean checklicense(LocalObject LocalObj, String product)
      {
          Logger.Write(RmsShared.log, "<<checklicense>>");
          String temps = LocalObj.PipeExecute(" showversion ");
          Logger.Write(RmsShared.log, temps);
          // When the showversion output contains 2.2.2 anywhere, the license list is not queried
          // and true is returned.
          if (!temps.Contains("2.2.2"))
          {
             temps = LocalObj.PipeExecute(" showlicense ");
             Logger.Write(RmsShared.log, temps);
             // A plain substring search of the showlicense output for product.
             if (temps.Contains(product))
             {
                return true;
             }
             else
             {
                return false;
             }
          }
          return true;
      }
   }
}
