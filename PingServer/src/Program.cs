/*
 * Runs one action chosen by the first command-line argument, compared case-insensitively: pinging
 * a TCP listener, reporting the local IP address, testing a SQL Server login, creating or
 * upgrading a database from folders of .sql scripts, reporting the master data folder and server
 * version, reading an installed version, or running one script. Results are not returned as exit
 * codes. They are appended as key=value lines to a status file whose path comes from the
 * arguments. Scripts are split on lines reading GO, and each batch runs on one open connection.
 * Most failures are caught and written as a false or Status=1 line.
 */
using System;
using System.Net;
using System.Management;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets; 

namespace PingServer
{
	
	class Program
	{
		/// <summary>
		/// Set only by the pingserver branch. GetUNCPath, IsIPAdressValid and writeTOFile log their
		/// own exceptions to this path. Under the other commands it stays empty, so those logs
		/// reach only the console.
		/// </summary>
		private static string strFileName ="";
		
		/// <summary>
		/// Only one branch can match, because the command names differ. A missing argument throws
		/// IndexOutOfRangeException, and the outer catch turns it into Status=1.
		/// </summary>
		static void Main(string[] args)
		{		
			
			// Declared before the try so the finally can close them. Only the pingserver branch
			// assigns them.
			NetworkStream networkStream=null;
			StreamReader streamReader=null;
			StreamWriter streamWriter=null;
			// Kept outside the try so the catch can write Status=1. It is set only by pingserver
			// and getip, so other commands that fail here write to an empty path, which ends as
			// console output only.
			string strFile=""; 
			try 
			{		 
				string ip="";
				string port="";
			  
				System.Console.WriteLine( "Number of command line parameters = {0}",args.Length );  

				if (args[0].ToLower()=="pingserver") 
				{ 
					// pingserver layout: args[1] is a drive letter or a UNC path, args[2] the
					// port, and args[3] the status file.
					ip = args[1];
					port=args[2];
					strFile=args[3];
					 // Stored before the path lookups so the helpers that fail can log to the same
					 // status file.
					 strFileName=strFile;

					// A mapped network drive letter is replaced by its UNC provider path so that
					// GetHostFromUNCPath can pull the host name out of it; a path already starting
					// with a backslash passes through unchanged.
					ip=GetUNCPath(ip);
					// For example, \\fileserver\share becomes fileserver: the two leading
					// characters are dropped and the text is cut at the next backslash.
					ip=GetHostFromUNCPath(ip); 			  
					
					string strResponse=string.Empty;
					
					// The constructor connects at once. A port that is not numeric makes Convert
					// throw, and a refused connection also throws; both end as Status=1.
					TcpClient tcpClient = new TcpClient(ip,Convert.ToInt32(port));             	
					networkStream = tcpClient.GetStream(); 
					streamReader = new StreamReader(networkStream );  
					streamWriter = new StreamWriter(networkStream );  
					// The request line is followed by a lone "." line, and Flush sends both before
					// any reply is read.
					streamWriter.WriteLine("<Test>PING</TEST>"); 
					streamWriter.WriteLine("."); 
					streamWriter.Flush(); 
					// Reply lines are joined with no separator, so a single-line reply of 0 gives
					// the string "0".
					while(streamReader.Peek() > -1)
					{ 
						strResponse+=streamReader.ReadLine() ;
					}				
				
					// Any other reply, including an empty one, counts as failure and writes
					// Status=1.
					if(strResponse.Trim().Equals("0"))
					{				
						writeTOFile("Status=0",strFile);				
					}
					else
					{	
					
						writeTOFile("Status=1",strFile);
					
					}		
				 } 
				 else if(args[0].ToLower()=="getip")
				 {
					 // getip layout: args[1] is the status file. Only the first address the local
					 // host name resolves to is reported.
					 strFile=args[1];
                     string strHostName = Dns.GetHostName();
                     IPHostEntry objHostEntry = Dns.GetHostByName(strHostName);
                     IPAddress[] addr = objHostEntry.AddressList ;
                    
                     if(addr.Length ==0)
                     {
                         writeTOFile("IPAddress=NotFound",strFile);                       
                     }
                     else
                     {
                        writeTOFile("IPAddress=" + addr[0].ToString(),strFile);
                     }
				 }
				
				if(args[0].ToLower()=="testconnection")
				{
					// With five arguments the password is args[3] and the file args[4]. With four,
					// the password is empty and the file is args[3].
					if(args.Length == 5)
					{
	
						TestConnection(args[1],args[2],args[3],args[4]);
					}
					else
					{
						TestConnection(args[1],args[2],"",args[3]);
					}
				}
									
                
				if(args[0].ToLower() == "createdatabase")
				{
					System.Console.WriteLine("create database called");
					  
					// Layout: args[1..3] are server, user and password; args[4] the creation
					// script; args[5] the version root folder; args[6] the status file; args[7]
					// the database name.
					CreateDatabase(args);
                  
					System.Console.WriteLine("create database executed");					
				}              
				if(args[0].ToLower() == "upgradedatabase")
				{
                  
					System.Console.WriteLine("upgrade database called");
                    upgradedatabase(args);
                    System.Console.WriteLine("upgrade database executed");
                  					
				}
                if(args[0].ToLower() == "getdbfilelocation")
				{
                    
					System.Console.WriteLine("getdbfilelocation called");
					
					GetDBFileLoc(args);
					
					System.Console.WriteLine("getdbfilelocation executed");
				}
				if(args[0].ToLower()== "getversion")
				{
					
					System.Console.WriteLine("getversion called");
					 
					getVersion(args);
					
					System.Console.WriteLine("getversion executed");				 
				}

                if(args[0].ToLower() == "runscript")
				{
					System.Console.WriteLine("runscript called");															
					// streamReader is still null for this command. RunScript opens its own reader
					// on the script path.
					RunScript(args,streamReader);
					System.Console.WriteLine("runscript executed");	
				}
			
			} 
			catch(Exception ex) 
			{ 
				// Reached for any command's unhandled exception, not just pingserver, so every
				// command reports failure as Status=1.
				writeTOFile("Status=1",strFile);					
				System.Console.WriteLine("Ex: "+ ex.ToString()); 
			} 
			finally 
			{ 
				if(networkStream !=null)   
					networkStream.Close(); 
	  
				if(streamReader !=null) 
					streamReader.Close();   

				if(streamWriter !=null) 
					streamWriter.Close();   
			}
		} 

		/// <summary>
		/// Builds a SQL Server login string. A "/" after the first character becomes a
		/// named-instance backslash: db01/SQLEXPRESS gives db01\SQLEXPRESS. Only the first two
		/// parts are kept, so a/b/c gives a\b.
		/// </summary>
		public static string GetConnectionString(string strServerName,string strUserName,string strPassword, string strCatalog)
		{
			string strReturn;
			string[] strArr = new string[2];
			if(strServerName.IndexOf("/")>0)
			{
				strArr = strServerName.Split('/');
				strServerName = strArr[0] + "\\" + strArr[1];
			}
 

            strReturn = "server=" + strServerName + ";UID=" + strUserName;
            strReturn = strReturn + ";password=" + strPassword;

            // With pooling off, every Close really ends the server session instead of returning it
            // to a pool.
            strReturn = strReturn + ";initial catalog =" + strCatalog + ";pooling = false";
			// The same string is echoed with the password masked.
			System.Console.WriteLine("ConnectionString: server=" + strServerName + ";UID=" + strUserName + ";password=*****;initial catalog =" + strCatalog + ";pooling = false");
			return strReturn;
		}

		
		public static void GetDBFileLoc(string [] args)
		{   
			// Layout: args[1..3] are the login and args[4] the status file. The query always
			// targets master.
			string strDBFilePath =null;
			string strVersion=null;  
			string strFile;
			strFile=args[4]; 
			SqlConnection conn=null;
			try
			{		
				conn = new SqlConnection(GetConnectionString(args[1],args[2],args[3],"master"));				
				conn.Open();				
				DataSet ds = new DataSet();				
				string strQuery = "SELECT filename from master.dbo.sysdatabases where name = 'master'";
				SqlDataAdapter sda = new SqlDataAdapter(strQuery,conn);				
				sda.Fill( ds,"master");
			    
                strDBFilePath = ds.Tables["master"].Rows[0][0].ToString();				
				// Strips the file name from master's primary file path, so C:\Data\master.mdf
				// gives C:\Data. A path with no backslash makes Substring throw, and the exception
				// text goes to the status file.
				strDBFilePath = strDBFilePath.Substring(0,strDBFilePath.LastIndexOf("\\"));
               
                strQuery = "select SERVERPROPERTY('productversion')";
                
                sda = new SqlDataAdapter(strQuery,conn);
                // The second result is added to the same DataSet as a separate table.
                sda.Fill(ds,"SQLVersion");
                
                // For example, productversion 15.0.2000.5 gives version=15.
                strVersion = ds.Tables["SQLVersion"].Rows[0][0].ToString();
                // Keeps the major version, the text before the first dot.
                strVersion = strVersion.Split('.')[0];
                
				conn.Close();				 				
				writeTOFile("dbfilepath=" + strDBFilePath,strFile);
                writeTOFile("version=" + strVersion,strFile);
               			 
			}
			 catch(Exception ex)
			{
				// On failure neither key is written; only the exception text goes to the file.
				writeTOFile("Ex in GetDBFileLoc(): "+ ex.ToString(),strFile);       
				System.Console.WriteLine("Ex in GetDBFileLoc(): "+ ex.ToString());  
			}		
			finally
			{
				if( conn!=null  && conn.State==ConnectionState.Open)
					conn.Close();
			}
		} 
		 
		public static string getVersion(string [] args )
		{
			// Layout: args[4] is the status file and args[5] the database to open.
			string strFile=args[ 4];
			string sDatabaseForQuery=args[5];    
			System.Console.WriteLine("sDatabaseForQuery: " +sDatabaseForQuery);
			    string strInstalledVersion=string.Empty;		      
			
			SqlConnection objDbCon=null;
			try
			{
				
				objDbCon=new SqlConnection(GetConnectionString(args[1],args[2],args[3],sDatabaseForQuery));				
				objDbCon.Open();   		
	
                // Reads the first row's sServerVersion from InstallSettings.
                string strQuery = "SELECT top 1(sServerVersion) from InstallSettings";
				SqlCommand cmd = new SqlCommand(strQuery,objDbCon);
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    strInstalledVersion = rdr["sServerVersion"].ToString();                   
                }				
				// Written even when the table has no rows; then the installed version line is
				// empty.
				writeTOFile("DbExist=true",strFile);				
				writeTOFile("Installed Version=" + strInstalledVersion,strFile);					
			}
			catch(Exception ex)
			{
				// Any failure, whether opening the database or running the query, reports the
				// database as missing.
				writeTOFile("DbExist=false",strFile);
				System.Console.WriteLine("Ex in getVersion(): "+ ex.ToString());
			}
			finally
			{
				if( objDbCon!=null  && objDbCon.State==ConnectionState.Open)
					objDbCon.Close();
			}
			// Main discards this value, so callers rely only on the status file.
			return strInstalledVersion;
		} 

        public static void RunScript(string[] args, StreamReader streamReader)
		{
			// Layout: args[4] is the database, args[5] the script file and args[6] the status
			// file.
			string strFile=args[ 6];
			string sDatabaseForQuery=args[ 4];          
			SqlConnection sqlConn = null;
			try
			{						

				StringBuilder strCurrentBlock = new StringBuilder();	
				streamReader=new StreamReader(args[5]);		
			
				string str = null;
				SqlCommand sqlComm = null;
		 
				sqlConn = new SqlConnection(GetConnectionString(args[1],args[2],args[3],sDatabaseForQuery)); 				
				sqlConn.Open(); 
				System.Console.WriteLine("connection open"); 
                while((str = streamReader.ReadLine())!=null)
				{
					// A batch ends on a line that is only GO, ignoring case and surrounding
					// spaces. The GO line itself is never sent.
					if(str.ToUpper().Trim()=="GO") 
					{						
						 sqlComm = new SqlCommand();
						 sqlComm.Connection = sqlConn;
						 sqlComm.CommandTimeout = 500;
						 sqlComm.CommandText = strCurrentBlock.ToString();   
							   
						 // A failing batch throws out of the loop. Batches that already ran stay
						 // applied, and scriptexecuted=false is written.
						 sqlComm.ExecuteNonQuery();  
                        
						 strCurrentBlock = new StringBuilder();	  
					}
					else
					{ 
						// Lines are joined with line breaks, so a "--" comment ends at its line.
						strCurrentBlock.AppendLine(str);
					} 
				}			
					
				sqlConn.Close(); 
				
			
						
				writeTOFile("scriptexecuted=true",strFile);
			}
			catch(Exception ex)
			{ 
				
				System.Console.WriteLine("Exception:"+ ex.ToString());	
				writeTOFile("scriptexecuted=false",strFile);	
			}			
			finally 
			{ 
				if( streamReader != null)
					streamReader.Close();   
				if( sqlConn!=null  && sqlConn.State==ConnectionState.Open)
					sqlConn.Close();
			}
		} 
		 
		
		
		public static void CreateDatabase(string[] args)
		{ 
			 // The creation script runs against master. Each failing batch is logged and skipped,
			 // and then every version folder is applied to args[7].
			 string strFile=args[ 6];
             				
			StreamReader streamReader=null;
			try
			{                        
				  System.Console.WriteLine("inside try block");
                  StringBuilder strCurrentBlock = new StringBuilder(); 
				
				  streamReader = new StreamReader(args[4]);  
		 
				  string str = null;
				  SqlCommand sqlComm = null;
		 
                  // This connection is closed only on the success path.
                  SqlConnection sqlConn = new SqlConnection(GetConnectionString(args[1],args[2],args[3],"master"));                                               
				  sqlConn.Open();
				  System.Console.WriteLine("connection open");
				  while((str = streamReader.ReadLine())!=null)
				 {
					if(str.ToUpper().Trim()=="GO")
					{
						try
						{				
						    sqlComm = new SqlCommand();
						    sqlComm.Connection = sqlConn;
						    sqlComm.CommandTimeout = 500;
						    sqlComm.CommandText = strCurrentBlock.ToString();     
						    // Errors are caught per batch so one failing statement does not stop
						    // the rest of the creation script.
						    sqlComm.ExecuteNonQuery(); 
						}
						catch(Exception ex)
						{							
							writeTOFile("Exception:"+ ex.ToString(),strFile);
							System.Console.WriteLine("Exception:"+ ex.ToString());		
						}
						
						strCurrentBlock = new StringBuilder();	
					}
					else
					{
						strCurrentBlock.AppendLine(str);
					}
				  }				
				  
				   
				  
				  string sDatabase = args[7];
				  // Throws if the database in args[7] does not exist, and the outer catch then
				  // writes databasecreated=false.
				  sqlConn.ChangeDatabase(sDatabase); 
				  DirectoryInfo dirinfo = new DirectoryInfo(args[5]);
				  
				  // Every subfolder name must parse as a Version with at least major.minor. A name
				  // like "docs" makes the comparer throw, and the whole create is then reported as
				  // false.
				  DirectoryInfo[] dirList = dirinfo.GetDirectories();
                  ArrayList aVersions = new ArrayList();
                  foreach (DirectoryInfo dir in dirList)
                  {
                       aVersions.Add(dir.Name);
                  }
                  // Folder names sort as versions, so "9.0" comes before "10.0".
                  aVersions.Sort(Comparer<object>.Create(CompareVersions));
                  for (int j = 0; j < aVersions.Count; j++)
                  {
                      System.Console.WriteLine("Directory Name: " + aVersions[j]);
                      // strCurrentBlock, str and sqlComm are passed by reference, so batch state
                      // carries across version folders.
                      UpdateDatabaseMethod(args, strFile, ref strCurrentBlock, ref str, ref sqlComm, sqlConn, Convert.ToString(aVersions[j]));
                  }
                  				
				  sqlConn.Close();
				}
				catch(Exception ex)
				{
                    
				    System.Console.WriteLine("Exception:"+ ex.ToString());		
				    writeTOFile("databasecreated=false",strFile);					
				}
			finally 
			{ 
                if( streamReader != null)
					streamReader.Close();   
			}
		} 

        public static void upgradedatabase(String[] args)
        {
            // Layout matches CreateDatabase, plus args[8], the version already installed, and
            // args[9], the target version.
            string strFile = args[6];
            try
            {
                string sDatabase = args[7];
                string sInitPatch = args[8];
                string sUpgradeToPatch = args[9];
                System.Console.WriteLine("sDatabaseForQuery: " + sDatabase + " sInitPatch:" + sInitPatch + "sUpgradeToPatch" + sUpgradeToPatch);

                System.Console.WriteLine("inside try block");
                StringBuilder strCurrentBlock = new StringBuilder();

                string str = null;
                SqlCommand sqlComm = null;

                SqlConnection sqlConn = new SqlConnection(GetConnectionString(args[1], args[2], args[3], sDatabase));
                sqlConn.Open();

                DirectoryInfo dirinfo = new DirectoryInfo(args[5]);

                DirectoryInfo[] dirList = dirinfo.GetDirectories();
                // Version needs two to four numeric parts. A value like "5" throws, and
                // upgradedatabase=false is written.
                Version vInitPatch = new Version(sInitPatch);
                Version vUpgradeToPatch = new Version(sUpgradeToPatch);
                Version vDirVersion = new Version();
                ArrayList aVersions = new ArrayList();
                foreach (DirectoryInfo dir in dirList)
                {
                    vDirVersion = new Version(dir.Name);
                    // Only folders strictly newer than the installed version are applied. With
                    // init 2.1 and folders 2.0, 2.1, 2.2 and 3.0, only 2.2 and 3.0 run.
                    if (vDirVersion > vInitPatch)
                    {
                        aVersions.Add(dir.Name);                        
                    }
                }
                // The sort is Version order, so "1.9" runs before "1.10".
                aVersions.Sort(Comparer<object>.Create(CompareVersions));
                for (int j = 0; j < aVersions.Count; j++)
                {
                    System.Console.WriteLine("Upgrade Directory: " + aVersions[j]);
                    UpdateDatabaseMethod(args, strFile, ref strCurrentBlock, ref str, ref sqlComm, sqlConn, Convert.ToString(aVersions[j]));
                }                

                sqlConn.Close();
            }
            catch (Exception ex)
            {

                System.Console.WriteLine("Exception:" + ex.ToString());
                writeTOFile("upgradedatabase=false", strFile);
            }
         
        }

        /// <summary>
        /// Applies one version folder: every .sql file under Tables runs first, then those under
        /// sp_RTM, each in the order GetFiles returns them. Batches are split on GO lines, and a
        /// failing batch is logged while the rest go on.
        /// </summary>
        private static void UpdateDatabaseMethod(string[] args, string strFile, ref StringBuilder strCurrentBlock, ref string str, ref SqlCommand sqlComm, SqlConnection sqlConn, string sVersion)
        {
            StreamReader streamReader = null;
            try
            {
                // Both paths are built from args[5] and the version folder name, for example
                // root\2.2\Tables.
                DirectoryInfo dirinfo = new DirectoryInfo(args[5] + "\\" + sVersion + "\\Tables");
                System.Console.WriteLine("Version: " + sVersion);
                FileInfo[] fileList = dirinfo.GetFiles("*.sql");
                foreach (FileInfo file in fileList)
                {
                    streamReader = new StreamReader(file.FullName);
                    System.Console.WriteLine("Executing " + file.FullName);
                    while ((str = streamReader.ReadLine()) != null)
                    {
                        if (str.ToUpper().Trim() == "GO")
                        {
                            try
                            {
                                sqlComm = new SqlCommand();
                                sqlComm.Connection = sqlConn;
                                sqlComm.CommandTimeout = 500;
                                sqlComm.CommandText = strCurrentBlock.ToString();
                                sqlComm.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                writeTOFile("Exception:" + ex.ToString(), strFile);
                                System.Console.WriteLine("Exception:" + ex.ToString());
                            }

                            // strCurrentBlock is shared across files and calls, so lines after a
                            // file's last GO join the first batch of the next file.
                            strCurrentBlock = new StringBuilder();
                        }
                        else
                        {
                            strCurrentBlock.AppendLine(str);
                        }
                    }
                    // Closed per file. The finally closes only the last reader if an exception
                    // cuts the loop short.
                    streamReader.Close();
                }

                dirinfo = new DirectoryInfo(args[5] + "\\" + sVersion + "\\sp_RTM");
                fileList = dirinfo.GetFiles("*.sql");
                foreach (FileInfo file in fileList)
                {
                    streamReader = new StreamReader(file.FullName);
                    System.Console.WriteLine("Executing " + file.FullName);
                    while ((str = streamReader.ReadLine()) != null)
                    {
                        if (str.ToUpper().Trim() == "GO")
                        {
                            try
                            {
                                sqlComm = new SqlCommand();
                                sqlComm.Connection = sqlConn;
                                sqlComm.CommandTimeout = 500;
                                sqlComm.CommandText = strCurrentBlock.ToString();
                                sqlComm.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                writeTOFile("Exception:" + ex.ToString(), strFile);
                                System.Console.WriteLine("Exception:" + ex.ToString());
                            }

                            strCurrentBlock = new StringBuilder();
                        }
                        else
                        {
                            strCurrentBlock.AppendLine(str);
                        }
                    }
                    streamReader.Close();
                }
                // Written once per version folder applied, so the status file can hold several
                // databasecreated=true lines. A missing Tables or sp_RTM folder throws, and that
                // is logged to the status file as well.
                writeTOFile("databasecreated=true", strFile);
            }
            catch (Exception ex)
            {
                writeTOFile("Exception in UpdateDatabaseMethod: "+ ex.Message, strFile);
                System.Console.WriteLine("Exception in UpdateDatabaseMethod: "+ ex.Message);
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Close();
            }
        }

        /// <summary>Orders version folder names by their Version, not their text.</summary>
        private static int CompareVersions(object x, object y)
        {
            // For example, comparing "1.10" with "1.9" gives a positive result, although the text
            // order is the reverse.
            return new Version(Convert.ToString(x)).CompareTo(new Version(Convert.ToString(y)));
        }

		/// <summary>
		/// connstatus=true is written only when Open succeeds against master. The exception detail
		/// is discarded on failure.
		/// </summary>
		public static void TestConnection(string strServerName,string strUserName,string strPassword,string strFile)
		{ 		
		    SqlConnection objDbCon=null;
			try
			{
			    string sConnectionString = GetConnectionString(strServerName,strUserName,strPassword,"master");
				
			    objDbCon=new SqlConnection(sConnectionString);
				objDbCon.Open();
				
				writeTOFile("connstatus=true",strFile);
			}
			catch(Exception)
			{
				writeTOFile("connstatus=false",strFile);
			}
			finally
			{
				if( objDbCon!=null  && objDbCon.State==ConnectionState.Open)
					objDbCon.Close();
			}
				

		}	

		/// <summary>
		/// Expects a drive such as Z:, which is used as the Win32_LogicalDisk key through WMI.
		/// </summary>
		public static string GetUNCPath(string sFilePath)
		{
			try
			{
				if(sFilePath.StartsWith("\\"))
				{
					return sFilePath;
				} 
				ManagementObject ManagementObj = new ManagementObject();

				ManagementObj.Path = new ManagementPath(
						String.Format("Win32_LogicalDisk='{0}'", sFilePath));

 
				// DriveType 4 is a network drive in Win32_LogicalDisk; only then is ProviderName
				// the UNC path. Any WMI failure returns an empty string, which later makes
				// GetHostFromUNCPath throw.
				if(Convert.ToUInt32(ManagementObj["DriveType"]) == 4)
				{
					// For a network drive, ProviderName holds the share path, such as
					// \\fileserver\share.
					return Convert.ToString(ManagementObj["ProviderName"]);
				}
				else
				{
					// A local or removable drive comes back unchanged, and GetHostFromUNCPath then
					// strips its first two characters.
					return sFilePath;
				} 
			} 
			catch(Exception ex)
			{
				writeTOFile("Ex in GetUNCPath(): "+ ex.ToString(),strFileName);				 
				System.Console.WriteLine("Ex in GetUNCPath(): "+  ex.ToString());
				return "";
			}
		}

		/// <summary>
		/// Appends one line per call. FileMode.Append creates the file if it is missing, and
		/// FileShare.ReadWrite lets others read it while it is open.
		/// </summary>
		private static void writeTOFile(string strText, string strFilePath) 
		{ 
			FileStream objFs = null;
			StreamWriter objStreamWriter = null;
			try
			{
				FileInfo objFileInfo=new FileInfo(strFilePath);  	
				objFs = objFileInfo.Open(FileMode.Append, FileAccess.Write, FileShare.ReadWrite); 
				objStreamWriter = new StreamWriter(objFs); 
				objStreamWriter.WriteLine(strText); 
				objStreamWriter.Flush(); 
			}
			catch(Exception ex)
			{
				// Without this check, a failure to write to strFileName would recurse into itself;
				// in that case the error is only printed.
				if (strFilePath != strFileName)
					writeTOFile("Ex in writeTOFile(): "+ ex.ToString(),strFileName);				
				System.Console.WriteLine("Ex in writeTOFile(): "+ ex.ToString());
			}
			finally
			{   
				if (objFs != null)
					objFs.Close();
			}
		} 

		private static string  GetHostFromUNCPath(string strIP)
		{  
			string strReturnIP = "";
			// Throws if strIP is shorter than two characters; an empty result from GetUNCPath
			// makes the length negative.
			string strActualIP=(strIP.Substring(2,strIP.Length-2));
			// For example, \\srv\share\dir becomes srv\share\dir after the cut, and the first
			// split part, srv, is returned.
			string[] aIP=strActualIP.Split(new char[]{'\\'});
			strReturnIP=aIP[0];
			if(strReturnIP.Length!=0)
			{
				return strReturnIP;
			} 
			else
			{
				return "";
			}

		}

		public static bool IsIPAdressValid(string strIPAddress)
		{
			try
			{
				string[] sIPElements = strIPAddress.Trim().Split(new char[]{'.'});
				if (sIPElements.Length!=4)
					return false; 
				// A non-numeric or empty part, as in 1..2.3, makes Convert throw; the catch logs
				// it and returns false.
				if (Convert.ToInt32(sIPElements[0])>255 || Convert.ToInt32(sIPElements[0])<0)
					return false; 
				if (Convert.ToInt32(sIPElements[1])>255 || Convert.ToInt32(sIPElements[1])<0)
					return false; 
				if (Convert.ToInt32(sIPElements[2])>255 || Convert.ToInt32(sIPElements[2])<0)
					return false; 
				if (Convert.ToInt32(sIPElements[3])>255 || Convert.ToInt32(sIPElements[3])<0)
					return false; 
			}
			catch(Exception ex)
			{
				writeTOFile("Ex in IsIPAdressValid(): "+ ex.ToString(),strFileName);	 
				System.Console.WriteLine("Ex in IsIPAdressValid(): "+ ex.ToString());
				return false;
			}
			return true;
		} 		  
	}
}
