using System;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Threading;
 
namespace SqlNotificationRequestEx
{
    class Program
    {
        static private readonly string connstring = 
                "server=.\\sqldev01;database=pubs;integrated security=sspi";
        static void Main(string[] args)
        {
            // Prepare database for notifications and get initial data.
            GetData();
 
            // Keep the main thread alive and working.
            while (true) Thread.Sleep(0);
        }
 
        static private void GetData()
        {
            // Create connection and command.
            using(SqlConnection conn = new SqlConnection(connstring))
            {
                SqlCommand cmd = new SqlCommand(
                     "select job_id, job_desc from dbo.jobs where job_id = 3", conn);
 
                // Create a SqlNotificationRequest object and bind it to the command.
                SqlNotificationRequest notificationRequest = new SqlNotificationRequest();
                // Notification messages go to this Service Broker service in the named database.
                notificationRequest.Options = "service=MyService;" +
                                              "local database=pubs";
                notificationRequest.Timeout = Int32.MaxValue;
                // A fresh value per registration, carried back in the notification message.
                notificationRequest.UserData = Guid.NewGuid().ToString();
 
                cmd.Notification = notificationRequest;
 
                // Open connection and execute the command.
                conn.Open();
                // The rows are not read; executing the command only registers the notification
                // subscription.
                cmd.ExecuteNonQuery();
                Console.WriteLine("Read completed at {0}", DateTime.Now);
 
                // Start a listener thread to listen for notification. 
                // Notification data will arrive on a Service Broker queue.
                ThreadStart threadDelegate = new ThreadStart(WaitForNotification);
                // The listener opens its own connection because this one is disposed when the
                // method returns.
                Thread newThread = new Thread(threadDelegate);
                newThread.Start();
            }
        }
 
        static private void WaitForNotification()
        {
            // Create a new connection for the thread.
            using(SqlConnection conn = new SqlConnection(connstring))
            {
                // Set up and execute a command to wait for a notifcation.
                SqlCommand cmd = new SqlCommand("waitfor(receive top(1) " + 
                  "cast(message_body as xml) from dbo.MyQueue)", conn);
                // Unset the command timeout
                cmd.CommandTimeout = 0;
 
                // Open the connection, begin a transaction and execute the command.
                conn.Open();
                SqlTransaction transaction = conn.BeginTransaction();
                cmd.Transaction = transaction;
                
                using(SqlDataReader reader = cmd.ExecuteReader())
                {
                   // Process the notification.
                   while(reader.Read())
                   {
                      Console.WriteLine("\n{0} received:\n{1}", 
                                  DateTime.Now, reader.GetSqlXml(0).Value);
                   }
                }
                // Committing removes the received message from the queue; without it the message
                // would return to the queue when the transaction ends.
                transaction.Commit();
                // Query notifications fire only once, so re-registering here is what keeps the
                // cycle going, and each pass starts another listener thread.
                GetData();
            }
        }
    }
}
