/*
 * Upgrades the stored request, request execution and operation blobs in a repository database to
 * the live object formats. Main reads the command-line arguments and registers a controller on the
 * first free local TCP port. It then starts ExportRepositoryService.exe with that port and waits
 * up to 30 seconds for the service to announce its own port through the controller.
 * UpgradeRepository opens a reading connection and an updating connection, creates three
 * session-temporary update procedures, and runs the requests, request executions and operations
 * passes in that order. Each pass sends every stored blob to the export service, rebuilds the
 * returned lightweight trees as live objects, reserializes them with SharedHelper.Convert and
 * writes them back row by row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;

using Melretro.Pointbackup.Shared.Helpers;
using Melretro.Pointbackup.Shared.SPWrappers.Live;
using Melretro.Pointbackup.Shared.SPWrappers.IndexedCollections;
using Melretro.Pointbackup.Shared.Partial;
using UpgradeObjects.Service;
using Melretro.Pointbackup.Shared;

namespace UpgradeRepository
{
	class Program
	{
		/// <summary>
		/// The # prefix makes this a local temporary procedure, which SQL Server keeps only for the
		/// session that created it and drops when that connection closes, so it must be created and
		/// executed on the same connection.
		/// </summary>
		private const string updateRequestDefinition =
			"CREATE PROCEDURE #updateRequest "
			+ "(@request_guid uniqueidentifier, @request_data image) "
			+ "AS "
			+ "BEGIN "
			+ "UPDATE requests "
			+ "SET request_data = @request_data "
			+ "WHERE request_guid = @request_guid "
			+ "END";

		/// <summary>
		/// Same session-scoped form as #updateRequest, but keyed by request_execution_guid and
		/// writing to request_executions.
		/// </summary>
		private const string updateRequestExecutionDefinition =
			"CREATE PROCEDURE #updateRequestExecution "
			+ "(@request_execution_guid uniqueidentifier, @request_data image) "
			+ "AS "
			+ "BEGIN "
			+ "UPDATE request_executions "
			+ "SET request_data = @request_data "
			+ "WHERE request_execution_guid = @request_execution_guid "
			+ "END";

		/// <summary>
		/// Writes operation_data rather than request_data, and is keyed by operation_guid.
		/// </summary>
		private const string updateOperationDefinition =
			"CREATE PROCEDURE #updateOperation "
			+ "(@operation_guid uniqueidentifier, @operation_data image) "
			+ "AS "
			+ "BEGIN "
			+ "UPDATE operations "
			+ "SET operation_data = @operation_data "
			+ "WHERE operation_guid = @operation_guid "
			+ "END";

		/// <summary>
		/// NOLOCK lets the scan read without taking shared locks, so it does not wait on locks held
		/// by the updates that go through the other connection while this reader is still open.
		/// </summary>
		private const string getRequests =
			"SELECT request_guid, request_type, request_data "
			+ "FROM requests WITH (NOLOCK)";

		private const string getRequestExecutions =
			"SELECT request_execution_guid, request_type, request_data "
			+ "FROM request_executions WITH (NOLOCK)";

		/// <summary>
		/// Operations rows are joined to their request execution to read request_type, which
		/// decides whether an operation blob is decoded as backup data or restore data.
		/// </summary>
		private const string getOperations =
			"SELECT operation_guid, request_type, operation_data "
			+ "FROM operations o WITH (NOLOCK) JOIN request_executions re WITH (NOLOCK) "
			+ "ON o.request_execution_guid = re.request_execution_guid";

		public static ManualResetEvent ShutdownHandle = new ManualResetEvent( false );

		static void Main( string[] args )
		{
			Logger.Instance.Initialize( "UpgradeRepository" );

			List<string> argList = new List<string>( args );

			bool debugEnabled = ArgumentHelper.ProcessFlag( argList, "-debug" );
			if ( debugEnabled )
			{
				Logger.Instance.LogToDebugFile();
			}

			// Check for required commandline arguments
			string serverName = "";
			string databaseName = "";
			bool integratedSecurity = false;
			string sqlUserName = "";
			string sqlPassword = "";

			// Check for repository server name argument
			serverName = ArgumentHelper.ProcessSingleArgument( argList, "-repositoryserver" );
			if ( String.IsNullOrEmpty( serverName ) )
			{
				Console.WriteLine( "The repository database's server name must be specified to upgrade the repository. (-repositoryserver)" );
				return;
			}

			// Check for repository database name argument
			databaseName = ArgumentHelper.ProcessSingleArgument( argList, "-repositorydatabase" );
			if ( String.IsNullOrEmpty( databaseName ) )
			{
				Console.WriteLine( "The repository database name must be specified to upgrade the repository. (-repositorydatabase)" );
				return;
			}

			// Check for integrated security
			integratedSecurity = ArgumentHelper.ProcessFlag( argList, "-integratedsecurity" );

			// If not integrated security, check for SQL credentials
			if ( ! integratedSecurity )
			{
				// Both values are read only when -integratedsecurity is absent; with integrated
				// security they stay empty and UpgradeRepository leaves UserID and Password unset.
				sqlUserName = ArgumentHelper.ProcessSingleArgument( argList, "-sqlusername" );
				sqlPassword = ArgumentHelper.ProcessSingleArgument( argList, "-sqlpassword" );
				if ( String.IsNullOrEmpty( sqlUserName ) || String.IsNullOrEmpty( sqlPassword ) )
				{
					Console.WriteLine( "Either integrated security (-integratedsecurity) or the SQL credentials (-sqlusername and -sqlpassword) must be specified to upgrade the repository." );
					return;
				}
			}

			// We need to register our service before starting the EXE that will use it.
			Int32 controlPort;
			// The loop tries each port from 49152 through 65534 in order. A
			// BrokerRegistrationException moves on to the next port, while any other exception is
			// logged and stops the search, leaving registered false so that Main returns.
			bool registered = false;

			// Try to register the service on the first available dynamic TCP port number
			for ( controlPort = 49152; controlPort < 65535; ++controlPort )
			{
				try
				{
					// Uses the loopback address; the port that succeeds here is the command-line
					// argument later given to ExportRepositoryService.exe, which uses it to reach
					// AnnounceExportServicePort.
					Broker.RegisterService(
						typeof( Service.Controller ),
						new Uri( String.Format( "tcp://{0}:{1}", "127.0.0.1", controlPort ) ),
						typeof( IController ).FullName );
					registered = true;

					// If we registered, break from loop
					break;
				}
				catch ( BrokerRegistrationException )
				{
					// If registration failed, keep trying
					continue;
				}
				catch ( Exception e )
				{
					Logger.Instance.Error( e );
					break;
				}
			}
			// If we couldn't register on a port, bail
			if ( ! registered )
			{
				Console.WriteLine( "UpgradeRepository could not find an open dynamic port to register on." );
				return;
			}

			// Launch the export service exe
			System.Diagnostics.Process.Start(
				System.IO.Path.Combine( ".", "ExportRepositoryService", "ExportRepositoryService.exe" ),
				controlPort.ToString() );

			// Wait for the export service to tell us its port
			if ( ! Service.Controller.ExportServiceSignal.WaitOne( TimeSpan.FromSeconds( 30 ), false ) )
			{
				Console.WriteLine( "UpgradeRepository timed out waiting for the repository export service to announce itself." );
				return;
			}
			// ExportServicePort is read only after the signal is set, and
			// AnnounceExportServicePort stores the port before setting the signal, so the value
			// read here is the announced one.
			IBackupSetExport exportService = Broker.GetServiceInstance<IBackupSetExport>(
				new Uri( String.Format( "tcp://{0}:{1}", "127.0.0.1", Service.Controller.ExportServicePort ) ) );

			// If logging is enabled, tell the export service to log to the debug file
			if ( debugEnabled )
			{
				// Sent before any blob is passed for conversion, so the setting covers the whole
				// upgrade.
				exportService.EnableLogToDebugFile();
			}

			try
			{
				// Any exception that escapes the upgrade ends all remaining passes, for example a
				// connection failure or a FileLoadException rethrown from a pass. Catching it here
				// lets the export service still be shut down below.
				UpgradeRepository( exportService, serverName, databaseName, integratedSecurity, sqlUserName, sqlPassword );
			}
			catch ( Exception e )
			{
				Console.WriteLine( "Failed to upgrade the repository due to: {0}", e.Message );
				Logger.Instance.Error( e );
			}

			// Shutdown the export service
			Console.WriteLine( "Shutting down export service..." );
			try
			{
				// Failures from the shutdown call are swallowed, so Main still ends normally.
				exportService.ShutdownService();
			}
			catch { }
		}

		/// <summary>
		/// Builds one connection string and opens two connections from it. readConn holds each
		/// pass's open data reader, and without multiple active result sets a connection with an
		/// open reader cannot run other commands, so every update goes through updateConn.
		/// </summary>
		private static void UpgradeRepository( IBackupSetExport exportService, string serverName, string databaseName, bool integratedSecurity, string sqlUserName, string sqlPassword )
		{
			Console.WriteLine( "Upgrading repository..." );
			SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();
			connBuilder.DataSource = serverName;
			connBuilder.InitialCatalog = databaseName;
			connBuilder.IntegratedSecurity = integratedSecurity;
			// UserID and Password are set only when non-empty, so with integrated security the
			// builder carries neither.
			if ( ! String.IsNullOrEmpty( sqlUserName ) )
			{
				connBuilder.UserID = sqlUserName;
			}
			if ( ! String.IsNullOrEmpty( sqlPassword ) )
			{
				connBuilder.Password = sqlPassword;
			}

			using ( SqlConnection readConn = new SqlConnection( connBuilder.ToString() ) )
			{
				using ( SqlConnection updateConn = new SqlConnection( connBuilder.ToString() ) )
				{
					readConn.Open();
					updateConn.Open();

					// Create our procedures that we'll use for updates
					using ( SqlCommand cmd = new SqlCommand() )
					{
						// The procedures are created on updateConn because that is the session in
						// which every pass executes them.
						cmd.Connection = updateConn;
						cmd.CommandText = updateRequestDefinition;
						// If any CREATE fails, the exception leaves before the first pass, so no
						// rows are changed.
						cmd.ExecuteNonQuery();

						cmd.CommandText = updateRequestExecutionDefinition;
						cmd.ExecuteNonQuery();

						cmd.CommandText = updateOperationDefinition;
						cmd.ExecuteNonQuery();
					}

					// Process the requests
					ProcessRequests( exportService, readConn, updateConn );

					// Process the request executions
					ProcessRequestExecutions( exportService, readConn, updateConn );

					// Process the operations
					ProcessOperations( exportService, readConn, updateConn );
				}
			}
		}

		/// <summary>
		/// Reads every requests row and rewrites its request_data in place. A request_type of 0 is
		/// decoded as a backup request and any other value as a restore request. The converted
		/// dictionary is serialized and written through #updateRequest.
		/// </summary>
		private static void ProcessRequests( IBackupSetExport exportService, SqlConnection readConn, SqlConnection updateConn )
		{
			using ( SqlCommand cmd = new SqlCommand( getRequests, readConn ) )
			{
				using ( SqlDataReader reader = cmd.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						// The GUID is read outside the try, so a row whose request_guid cannot be
						// cast to Guid ends the pass instead of being skipped.
						Guid requestGuid = (Guid)reader["request_guid"];

						try
						{
							Byte[] serializedLiveObject;
							if ( (Int32)reader["request_type"] == 0 )
							{
								// For backup requests the ObjectTrees entry is required; if the
								// key is missing, a KeyNotFoundException is thrown, and the
								// general catch logs it before moving on to the next row.
								Dictionary<String, Object> treeData = exportService.GetBackupRequestUpgradeObjectTree( (Byte[])reader["request_data"] );

								String message = String.Format( "Upgrading backup request {0}...", requestGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );

								// Convert these trees to live web application trees
								PBSerializedObjectList<LivePBWebApplication> liveTrees = new PBSerializedObjectList<LivePBWebApplication>();
								foreach ( UpgradeObjects.Lightweight.UpgradePBWebApplication tree in (List<UpgradeObjects.Lightweight.UpgradePBWebApplication>)treeData["ObjectTrees"] )
								{
									liveTrees.Add( new LivePBWebApplication( tree ) );
								}
								// Replacing the entry in place keeps every other key as returned
								// by the export service, so only ObjectTrees changes type before
								// reserialization.
								treeData["ObjectTrees"] = liveTrees;

								serializedLiveObject = SharedHelper.Convert( treeData );
							}
							else
							{
								Dictionary<String, Object> treeData = exportService.GetRestoreRequestUpgradeObjectTree( (Byte[])reader["request_data"] );

								String message = String.Format( "Upgrading restore request {0}...", requestGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );

								// A restore dictionary may lack any of these three keys. Each key
								// is converted only when present, and keys with no conversion are
								// serialized unchanged.
								if ( treeData.ContainsKey( "ObjectTrees" ) )
								{
									// Convert this tree to a BackupSetPBObject tree collection
									PBSerializedObjectList<PBSerializedObject> treeCollection = new PBSerializedObjectList<PBSerializedObject>();
									foreach ( UpgradeObjects.Lightweight.UpgradePBSerializedObject tree in (List<UpgradeObjects.Lightweight.UpgradePBSerializedObject>)treeData["ObjectTrees"] )
									{
										treeCollection.Add( BackupSetPBObjectHelper.BuildBackupSetPBSerializedObject( tree ) );
									}
									treeData["ObjectTrees"] = treeCollection;
								}

								if ( treeData.ContainsKey( "SearchResults" ) )
								{
									List<SearchResult> searchResults = new List<SearchResult>();
									foreach ( UpgradeObjects.Lightweight.UpgradeSearchResult searchResult in (List<UpgradeObjects.Lightweight.UpgradeSearchResult>)treeData["SearchResults"] )
									{
										searchResults.Add( new SearchResult( searchResult ) );
									}
									treeData["SearchResults"] = searchResults;
								}

								if ( treeData.ContainsKey( "TargetParentTree" ) )
								{
									// TargetParentTree holds a single web application tree rather
									// than a list, so it is wrapped directly.
									treeData["TargetParentTree"] = new LivePBWebApplication( (UpgradeObjects.Lightweight.UpgradePBWebApplication)treeData["TargetParentTree"] );
								}

								serializedLiveObject = SharedHelper.Convert( treeData );
							}

							// The temporary procedure name works as command text with
							// CommandType.StoredProcedure only because it exists in updateConn's
							// session.
							using ( SqlCommand updateCmd = new SqlCommand( "#updateRequest", updateConn ) )
							{
								updateCmd.CommandType = System.Data.CommandType.StoredProcedure;
								updateCmd.Parameters.Add(new SqlParameter("@request_guid", requestGuid));
								updateCmd.Parameters.Add(new SqlParameter("@request_data", serializedLiveObject));
								updateCmd.ExecuteNonQuery();
							}
						}
						catch ( System.IO.FileLoadException e )
						{
							// Only this assembly name prefix leads to a skip. Any other
							// FileLoadException is rethrown, and since the sibling catch clauses
							// do not handle it, it leaves the loop and ends the whole upgrade.
							if ( e.FileName.StartsWith( "PBShared, Version=1.1.0.9900" ) )
							{
								// We pick up backup requests from the out-of-process helper object from the SP2010 wizard, so these
								// are apparently still in the process of being populated in the database
								String message = String.Format( "Skipping request {0} which has already been upgraded.", requestGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );
								continue;
							}
							throw;
						}
						catch ( InvalidCastException )
						{
							// Request record must have been updated in another thread -- skip it
							continue;
						}
						catch ( Exception e )
						{
							// Just log the error and skip to the next request
                            Console.WriteLine("Request {0} failed to upgrade because of: {1}", requestGuid, e.Message);
							// Logging and falling through to the next Read means that a failure to
							// convert or update one row does not stop the pass. Unlike the
							// InvalidCastException case, this failure is reported on the console.
							Logger.Instance.Error( e );
						}
					}

				}
			}
		}

		/// <summary>
		/// Applies the same decoding and conversion as ProcessRequests to request_executions rows
		/// and writes through #updateRequestExecution. The blobs are decoded with the request tree
		/// methods, so execution data is handled with the same dictionary layout as requests.
		/// </summary>
		private static void ProcessRequestExecutions( IBackupSetExport exportService, SqlConnection readConn, SqlConnection updateConn )
		{

			using ( SqlCommand cmd = new SqlCommand( getRequestExecutions, readConn ) )
			{
				using ( SqlDataReader reader = cmd.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						Guid requestExecutionGuid = (Guid)reader["request_execution_guid"];

						try
						{
							Byte[] serializedLiveObject;
							// As in ProcessRequests, 0 selects the backup path and every other
							// value, including unexpected ones, goes down the restore path.
							if ( (Int32)reader["request_type"] == 0 )
							{
								Dictionary<String, Object> treeData = exportService.GetBackupRequestUpgradeObjectTree( (Byte[])reader["request_data"] );

								String message = String.Format( "Upgrading backup request execution {0}...", requestExecutionGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );

								// Convert these trees to live web application trees
								PBSerializedObjectList<LivePBWebApplication> liveTrees = new PBSerializedObjectList<LivePBWebApplication>();
								foreach ( UpgradeObjects.Lightweight.UpgradePBWebApplication tree in (List<UpgradeObjects.Lightweight.UpgradePBWebApplication>)treeData["ObjectTrees"] )
								{
									liveTrees.Add( new LivePBWebApplication( tree ) );
								}
								treeData["ObjectTrees"] = liveTrees;

								serializedLiveObject = SharedHelper.Convert( treeData );
							}
							else
							{
								Dictionary<String, Object> treeData = exportService.GetRestoreRequestUpgradeObjectTree( (Byte[])reader["request_data"] );

								String message = String.Format( "Upgrading restore request execution {0}...", requestExecutionGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );

								if ( treeData.ContainsKey( "ObjectTrees" ) )
								{
									// Convert this tree to a BackupSetPBObject trees collection
									PBSerializedObjectList<PBSerializedObject> treeCollection = new PBSerializedObjectList<PBSerializedObject>();
									foreach ( UpgradeObjects.Lightweight.UpgradePBSerializedObject tree in (List<UpgradeObjects.Lightweight.UpgradePBSerializedObject>)treeData["ObjectTrees"] )
									{
										treeCollection.Add(BackupSetPBObjectHelper.BuildBackupSetPBSerializedObject( tree ) );
									}
									treeData["ObjectTrees"] = treeCollection;
								}

								if ( treeData.ContainsKey( "SearchResults" ) )
								{
									List<SearchResult> searchResults = new List<SearchResult>();
									foreach ( UpgradeObjects.Lightweight.UpgradeSearchResult searchResult in (List<UpgradeObjects.Lightweight.UpgradeSearchResult>)treeData["SearchResults"] )
									{
										searchResults.Add( new SearchResult( searchResult ) );
									}
									treeData["SearchResults"] = searchResults;
								}

								if ( treeData.ContainsKey( "TargetParentTree" ) )
								{
									treeData["TargetParentTree"] = new LivePBWebApplication( (UpgradeObjects.Lightweight.UpgradePBWebApplication)treeData["TargetParentTree"] );
								}

								serializedLiveObject = SharedHelper.Convert( treeData );
							}

							using ( SqlCommand updateCmd = new SqlCommand( "#updateRequestExecution", updateConn ) )
							{
								updateCmd.CommandType = System.Data.CommandType.StoredProcedure;
								updateCmd.Parameters.Add( new SqlParameter( "@request_execution_guid", requestExecutionGuid ) );
								updateCmd.Parameters.Add( new SqlParameter( "@request_data", serializedLiveObject ) );
								updateCmd.ExecuteNonQuery();
							}
						}
						catch ( System.IO.FileLoadException e )
						{
							// Same rule as in ProcessRequests: only this prefix is skipped, and
							// anything else is rethrown out of the pass.
							if ( e.FileName.StartsWith( "PBShared, Version=1.1.0.9900" ) )
							{
								// We pick up backup requests from the out-of-process helper object from the SP2010 wizard, so these
								// are apparently still in the process of being populated in the database
								String message = String.Format( "Skipping request execution {0} which has already been upgraded.", requestExecutionGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );
								continue;
							}
							throw;
						}
						catch ( InvalidCastException )
						{
							// Request execution record must have been updated in another thread -- skip it
							continue;
						}
						catch ( Exception e )
						{
							// Just log the error and skip to the next request execution
							Console.WriteLine( "Request execution {0} failed to upgrade because of: {1}", requestExecutionGuid, e.Message );
							Logger.Instance.Error( e );
						}
					}

				}
			}
		}

		/// <summary>
		/// Unlike the other passes, operation blobs come back from the export service as plain
		/// lists rather than dictionaries, so the converted list itself is serialized and stored
		/// through #updateOperation.
		/// </summary>
		private static void ProcessOperations( IBackupSetExport exportService, SqlConnection readConn, SqlConnection updateConn )
		{
			using ( SqlCommand cmd = new SqlCommand( getOperations, readConn ) )
			{
				using ( SqlDataReader reader = cmd.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						Guid operationGuid = (Guid)reader["operation_guid"];

						try
						{
							Byte[] serializedLiveObject;
							// request_type comes from the joined request execution, so an
							// operation row with no matching request execution is never read by
							// this pass.
							if ( (Int32)reader["request_type"] == 0 )
							{
								List<UpgradeObjects.Lightweight.UpgradePBWebApplication> serializedTreeCollection
									= exportService.GetBackupOperationUpgradeObjectTree( (Byte[])reader["operation_data"] );

								String message = String.Format( "Upgrading backup operation {0}...", operationGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );

								// Convert the serialized objects to live objects
								PBSerializedObjectList<LivePBWebApplication> liveTrees = new PBSerializedObjectList<LivePBWebApplication>();
								foreach ( UpgradeObjects.Lightweight.UpgradePBWebApplication tree in serializedTreeCollection )
								{
									liveTrees.Add( new LivePBWebApplication( tree ) );
								}

								// Serializes the list on its own; no dictionary wrapper is written
								// for operations.
								serializedLiveObject = SharedHelper.Convert( liveTrees );
							}
							else
							{
								List<UpgradeObjects.Lightweight.UpgradePBSerializedObject> serializedTreeCollection
									= exportService.GetRestoreOperationUpgradeObjectTree( (Byte[])reader["operation_data"] );

								String message = String.Format( "Upgrading restore operation {0}...", operationGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );

								// Convert the serialized objects to backup set objects
								PBSerializedObjectList<PBSerializedObject> treeCollection = new PBSerializedObjectList<PBSerializedObject>();
								foreach ( UpgradeObjects.Lightweight.UpgradePBSerializedObject tree in serializedTreeCollection )
								{
									treeCollection.Add( BackupSetPBObjectHelper.BuildBackupSetPBSerializedObject( tree ) );
								}

								serializedLiveObject = SharedHelper.Convert( treeCollection );
							}

							using ( SqlCommand updateCmd = new SqlCommand( "#updateOperation", updateConn ) )
							{
								updateCmd.CommandType = System.Data.CommandType.StoredProcedure;
								updateCmd.Parameters.Add( new SqlParameter( "@operation_guid", operationGuid ) );
								updateCmd.Parameters.Add( new SqlParameter( "@operation_data", serializedLiveObject ) );
								updateCmd.ExecuteNonQuery();
							}
						}
						catch ( System.IO.FileLoadException e )
						{
							// Same skip-or-rethrow rule as the other passes, so an unexpected
							// assembly load failure here also ends the upgrade.
							if ( e.FileName.StartsWith( "PBShared, Version=1.1.0.9900" ) )
							{
								// We pick up backup operations from the out-of-process helper object from the backup operations project, so these
								// are apparently still in the process of being populated in the database
								String message = String.Format( "Skipping operation {0} which has already been upgraded.", operationGuid );
								Console.WriteLine( message );
								Logger.Instance.Info( message );
								continue;
							}
							throw;
						}
						catch ( InvalidCastException )
						{
							// Operation record must have been updated in another thread -- skip it
							continue;
						}
						catch ( Exception e )
						{
							// Just log the error and skip to the next operation
							Console.WriteLine( "Operation {0} failed to upgrade because of: {1}", operationGuid, e.Message );
							Logger.Instance.Error( e );
						}
					}
				}
			}
		}
	}
}
