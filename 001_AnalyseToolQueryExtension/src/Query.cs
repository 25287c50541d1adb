/*
 * Collects manufacturing data for a unit or an order from two databases: an Oracle MES database
 * reached through ExecuteMesQuery and a SQL Server database reached through
 * ExecuteProductAnalyseQuery. Each public query method builds its SQL text with QuerySelector.Get
 * from a query key and a placeholder map, then creates its result object. It passes a reader
 * delegate that fills that object and stamps its end time. Both executors throttle callers with a
 * per-instance SemaphoreSlim and stamp session and database details on QueryResult objects. They
 * also share the DebugTerminal flags that decide whether a failure is printed, swallowed as null
 * or rethrown. GetUnitInfo and GetOrderOperationFlow chain several of these queries into one
 * combined result.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnalyseToolQueryExtension.Objects;
using Oracle.ManagedDataAccess.Client;
// ReSharper disable InconsistentNaming

namespace AnalyseToolQueryExtension
{
    /// <summary>
    /// Instances keep no per-query state besides the token and the two semaphores, so one instance
    /// can serve many concurrent callers. The concurrency limits apply only to calls made through
    /// the same instance, because each new Query creates its own pair of semaphores; two separate
    /// instances can together run six MES queries at once.
    /// </summary>
    public class Query
    {
        /// <summary>
        /// Fixed at construction and passed to every semaphore wait, ExecuteReaderAsync and
        /// ReadAsync call, so cancelling it aborts both waiting and reading in all queries of this
        /// instance. The default token never cancels. Nothing resets it, so once it is cancelled
        /// every later WaitAsync on this instance throws immediately and the instance can no longer
        /// run queries.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Throttles ExecuteMesQuery only; every Oracle-backed public method, including each
        /// sequential step of GetUnitInfo and both phases of GetOrderOperationFlow, competes for
        /// the same slots.
        /// </summary>
        private readonly SemaphoreSlim _mesQueryLock;

        /// <summary>
        /// Throttles ExecuteProductAnalyseQuery on its own, so SQL Server queries never wait behind
        /// Oracle ones and Oracle queries never wait behind SQL Server ones.
        /// </summary>
        private readonly SemaphoreSlim _productAnalyseQueryLock;

        /// <summary>
        /// Конструктор запросов
        /// </summary>
        /// <param name="token"></param>
        public Query(CancellationToken token = default)
        {
            _cancellationToken = token;
            // initialCount 3 lets three callers hold the lock at once, and a fourth waits inside
            // WaitAsync until one releases. Each successful wait is paired with exactly one
            // Release in a finally block, so the count returns to 3 instead of growing; maxCount
            // 10 only caps how high Release may raise it.
            _mesQueryLock = new SemaphoreSlim(
                3, 10); // Указание количества одновременных запросов
            // Same three-slot limit, kept independent of the MES lock so that load on one database
            // does not delay queries against the other.
            _productAnalyseQueryLock = new SemaphoreSlim(
                3, 10); // Указание количества одновременных запросов
        }

        #region Common MES DB queries

        /// <summary>
        /// Выполняет SQL-запрос к базе данных MES (Manufacturing Execution System) с использованием ADO.NET.  
        /// Метод получает <see cref="OracleConnection"/> из пула подключений, создает и настраивает <see cref="OracleCommand"/>,  
        /// передает его в переданный делегат <paramref name="queryFunc"/>, после чего освобождает команду.  
        /// Если работа с SQL вызывает исключение типа <see cref="OracleException"/>, исключение перехватывается.  
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого результата запроса.</typeparam>
        /// <param name="queryFunc">
        /// Делегат, содержащий общую логику выполнения SQL-запроса. В него передается настроенный <see cref="OracleCommand"/>,
        /// и метод должен вернуть <see cref="Task{T}"/> с полученными данными.
        /// </param>
        /// <param name="sql">Текст SQL-запроса, который будет выполнен.</param>
        /// <returns>
        /// Возвращает <see cref="Task{T}"/> с результатом выполнения <paramref name="queryFunc"/>.  
        /// Если возникает исключение <see cref="OracleException"/>, его сообщение может быть выведено в отладочный терминал,
        /// после чего оно либо игнорируется, либо пробрасывается дальше.
        /// </returns>
        /// <remarks>
        /// Метод автоматически увеличивает параметры запроса (например, <see cref="OracleCommand.FetchSize"/>),  
        /// устанавливает информацию о сессии и БД в <see cref="QueryResult"/>, если запрос поддерживает её.
        /// </remarks>
        public async Task<T> ExecuteMesQuery<T>(Func<OracleCommand, Task<T>> queryFunc, string sql)
        {
            // Awaited before the try block on purpose: if the token is already cancelled, or is
            // cancelled while waiting, WaitAsync throws before a slot is taken. The finally clause
            // that releases a slot is then never entered, so a cancelled wait cannot push the
            // count above what was actually acquired.
            await _mesQueryLock.WaitAsync(_cancellationToken);

            try
            {
                // The connection is requested only after a slot is held, so through one instance
                // at most three MES connection requests are in flight at the same time.
                OracleConnection connection = await MesDataBaseClient.GetConnection(true, false);

                using OracleCommand cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                // FetchSize controls how much row data the Oracle reader buffers per round trip;
                // every MES query in this class gets the same value because they all pass through
                // here.
                cmd.FetchSize = 1000;
                // -1 makes ODP.NET fetch LONG and LONG RAW column data in full together with each
                // row, so readers can take such columns from reader[...] without a separate fetch
                // step.
                cmd.InitialLONGFetchSize = -1;

                // The delegate owns executing the command and reading every row it needs. It must
                // finish reading before its task completes, because the using declaration disposes
                // cmd as soon as this method leaves. Exceptions other than OracleException thrown
                // by the delegate, such as OperationCanceledException or InvalidCastException,
                // skip the catch below and reach the calling method's own catch.
                T result = await queryFunc.Invoke(cmd);

                // Если результат наследует QueryResult, то присваиваем свойства
                if (result is QueryResult qr)
                {
                    // Only results deriving from QueryResult get session details; a null result or
                    // a plain type fails the pattern, so nothing is stamped or logged. AccessToken
                    // is converted with ToString and stays null when the connection has no token.
                    qr.SessionId = connection.AccessToken?.ToString();
                    qr.PoolEntry = connection.Database;

                    // Logged with a leading dash; GetUnitInfo logs most of the same results again
                    // without the dash, so one MES query can appear twice in the terminal.
                    DebugTerminal.Send($"-Query : {qr.Name} | Time : {qr.GetMs}ms");
                }

                return result;
            }
            catch (OracleException oex)
            {
                // Failures are handled in three steps that every public method repeats for any
                // exception: print when ThrowInfo is set, return default when IgnoreThrow is set,
                // otherwise rethrow with the original stack through throw;. With ThrowInfo true
                // and IgnoreThrow false, the same message is printed here and again by the calling
                // method with a QueryException prefix.
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send(oex.Message);

                // default is null for every reference result type used in this class, so callers
                // see null instead of an empty result object and must read it through
                // null-conditional access, as GetUnitInfo does with ?. on every sub-result.
                if (DebugTerminal.IgnoreThrow)
                    return default;

                throw;
            }
            finally
            {
                // Runs on success, on the early default return and on any exception raised after
                // the slot was taken, so a failing or cancelled read never leaks a slot.
                _mesQueryLock.Release();
            }
        }

        #endregion

        #region Product Analysis database queries

        /// <summary>
        /// Выполняет SQL-запрос к SQL-базе данных с использованием ADO.NET.  
        /// Метод получает <see cref="SqlConnection"/> из пула подключений, создает и настраивает <see cref="SqlCommand"/>,  
        /// передает его в переданный делегат <paramref name="queryFunc"/>, после чего освобождает команду.  
        /// Если работа с SQL вызывает исключение типа <see cref="SqlException"/>, исключение перехватывается.  
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого результата запроса.</typeparam>
        /// <param name="queryFunc">
        /// Делегат, содержащий общую логику выполнения SQL-запроса. В него передается настроенный <see cref="SqlCommand"/>,
        /// и метод должен вернуть <see cref="Task{T}"/> с полученными данными.
        /// </param>
        /// <param name="sql">Текст SQL-запроса, который будет выполнен.</param>
        /// <returns>
        /// Возвращает <see cref="Task{T}"/> с результатом выполнения <paramref name="queryFunc"/>.  
        /// Если возникает исключение <see cref="SqlException"/>, его сообщение может быть выведено в отладочный терминал,
        /// после чего оно либо игнорируется, либо пробрасывается дальше.
        /// </returns>
        /// <remarks>
        /// Устанавливает информацию о сессии и БД в <see cref="QueryResult"/>, если запрос поддерживает её.
        /// </remarks>
        public async Task<T> ExecuteProductAnalyseQuery<T>(Func<SqlCommand, Task<T>> queryFunc, string sql)
        {
            // Same ordering as the MES executor: waiting happens outside try, so a cancelled wait
            // never reaches the Release in finally and cannot over-release the semaphore.
            await _productAnalyseQueryLock.WaitAsync(_cancellationToken);

            try
            {
                // Unlike the MES path, no fetch tuning is applied to the SqlCommand; only the
                // command text is set before the delegate runs.
                SqlConnection connection = await ProductAnalyseDataBaseClient.GetConnection(true, false);

                using SqlCommand cmd = connection.CreateCommand();
                cmd.CommandText = sql;

                // The delegate reads with SqlDataReader and the same instance token; the whole
                // read must complete before it returns because cmd is disposed when this method
                // exits.
                T result = await queryFunc.Invoke(cmd);

                // Если результат наследует QueryResult, то присваиваем свойства
                if (result is QueryResult qr)
                {
                    // SqlConnection.AccessToken is already a string, so it is assigned without
                    // conversion and is null when the connection was opened without a token. No
                    // timing line is logged here, unlike in ExecuteMesQuery, so SQL Server queries
                    // appear only in the logs written by their callers.
                    qr.SessionId = connection.AccessToken;
                    qr.PoolEntry = connection.Database;
                }

                return result;
            }
            catch (SqlException qex)
            {
                // Only SqlException is intercepted here; cancellation and every other failure skip
                // these flags and reach the calling method's catch, which applies the same flags
                // to any exception.
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send(qex.Message);

                if (DebugTerminal.IgnoreThrow)
                    return default;

                throw;
            }
            finally
            {
                // Paired with the single successful WaitAsync above on the same semaphore;
                // releasing the other semaphore here would let both counts drift away from three.
                _productAnalyseQueryLock.Release();
            }
        }

        #endregion

        #region Public unit wip queries

        /// <summary>
        /// Асинхронно получает информацию о юните по уникальному идентификатору (<paramref name="unitId"/>).
        /// Метод выполняет несколько последовательных запросов к различным источникам данных,
        /// включая WIP, историю WIP и систему MAMA, чтобы собрать полную информацию о юните.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <returns>
        /// Объект <see cref="UnitInfo"/>, содержащий информацию о юните, его расположении,
        /// материале, типах идентификаторов, блокировках, билдах (BuildInfo), результатах испытаний (EvaInfo)
        /// и продукт аналитики. Если <paramref name="unitId"/> пуст, возвращается <c>null</c>.
        /// </returns>
        /// <remarks>
        /// Запросы выполняются последовательно:
        /// <list type="number">
        /// <item>Получение предыдущего и следующего UnitId.</item>
        /// <item>Получение информации из WIP (включая WIP History).</item>
        /// <item>Получение информации из системы MAMA.</item>
        /// </list>
        /// После получения основной информации выполняются дополнительные запросы для обогащения данных:
        /// <list type="bullet">
        /// <item>Блокировки WIP (<see cref="GetWipLockInfo"/>)</item>
        /// <item>Материалы WIP и MAMA (<see cref="GetWipMaterialName"/>)</item>
        /// <item>Информация о билдах юнита (<see cref="GetBuildInfo"/>)</item>
        /// <item>Результаты тестов (<see cref="GetEvaInfo"/> и <see cref="GetEvaFailTestRunInfo"/>)</item>
        /// <item>Информация о носителе юнита (<see cref="GetCarrierSubUnitInfo"/>)</item>
        /// <item>Продукт аналитика (<see cref="GetProductAnalyseInfo"/>)</item>
        /// </list>
        /// </remarks>
        public async Task<UnitInfo> GetUnitInfo(string unitId)
        {
            // Null and empty ids return null without running any query. A whitespace-only id is
            // not stopped here and is passed to every query below.
            if (string.IsNullOrEmpty(unitId))
                return null;

            // unitInfo is itself a QueryResult, so its Name and GetMs describe the whole chained
            // lookup once SetEndTime runs at the end of this method.
            UnitInfo unitInfo = new() { Name = "UnitInfo query", UnitId = unitId };

            #region Zero Query

            // Every sub-query may return null when IgnoreThrow swallowed an exception, which is
            // why each result below is read through ?. and an absent value simply stays null in
            // unitInfo instead of stopping the chain.
            StringResult beforeUnitIdResult = await GetBeforeUnitId(unitId);
            DebugTerminal.Send($"Query : {beforeUnitIdResult?.Name} | Time : {beforeUnitIdResult?.GetMs}ms");
            unitInfo.BeforeUnitId = beforeUnitIdResult?.Value;

            // The before id is passed on so the after query can exclude it. If the before query
            // failed or found nothing, null is passed and GetAfterUnitId sends an empty
            // placeholder value.
            StringResult afterUnitIdResult = await GetAfterUnitId(unitId, beforeUnitIdResult?.Value);
            DebugTerminal.Send($"Query : {afterUnitIdResult?.Name} | Time : {afterUnitIdResult?.GetMs}ms");
            unitInfo.AfterUnitId = afterUnitIdResult?.Value;

            #endregion

            #region First Query

            // Get unit info from WIP
            WipInfo wipResult = await GetWipInfo(unitId);
            DebugTerminal.Send($"Query : {wipResult?.Name} | Time : {wipResult?.GetMs}ms");
            // WipInfo and MamaInfo are stored even when their query found no row. In that case
            // their UnitId was never assigned, and the checks below treat a blank UnitId as no
            // record.
            unitInfo.WipInfo = wipResult;

            // Get unit info from MAMA
            MamaInfo mamaResult = await GetMamaInfo(unitId);
            DebugTerminal.Send($"Query : {mamaResult?.Name} | Time : {mamaResult?.GetMs}ms");
            unitInfo.MamaInfo = mamaResult;

            // If wip record exists
            if (!string.IsNullOrWhiteSpace(wipResult?.UnitId))
            {
                // A WIP record counts as present only when its UnitId is not blank: a missing row
                // leaves UnitId unset, and a NULL column becomes an empty string through
                // DBNull.ToString, so both skip this block.
                unitInfo.Material = wipResult.Material;
                unitInfo.UnitIdType = wipResult.UnitIdType;
                unitInfo.Order = wipResult.Order;
                // Maps the WIP result to a location. None gives None, and Scrapped, Pass, Scrap
                // and CheckIn all place the unit in Wip. Any other result, for example Fail, falls
                // to the discard arm and keeps whatever Location unitInfo already had.
                unitInfo.Location = wipResult.Result switch
                {
                    UnitResult.None      => UnitLocation.None,
                    UnitResult.Scrapped  => UnitLocation.Wip,
                    UnitResult.Pass      => UnitLocation.Wip,
                    UnitResult.Scrap     => UnitLocation.Wip,
                    UnitResult.CheckIn   => UnitLocation.Wip,
                    _                    => unitInfo.Location
                };
                // Checked after the switch so that history always wins: a unit whose WIP record
                // came from history is placed in WipHistory whatever its result mapped to above.
                if (wipResult.IsHistory)
                    unitInfo.Location = UnitLocation.WipHistory;

                // Query WIPLOCK
                if (!string.IsNullOrWhiteSpace(wipResult.LockId) && wipResult.LockId != "0")
                {
                    // Reached only when LockId is not blank and is not the literal "0", which this
                    // code treats as no lock, so an unlocked unit costs no extra query. Otherwise
                    // LockInfo stays null until the MAMA merge below.
                    LockInfo wipLockResult = await GetWipLockInfo(wipResult.LockId);
                    DebugTerminal.Send($"Query : {wipLockResult?.Name} | Time : {wipLockResult?.GetMs}ms");
                    unitInfo.LockInfo = wipLockResult;
                }

                // Query material name
                StringResult materialResult = await GetProductAnalyseMaterialName(wipResult.Material);
                // The name is looked up in the SQL Server database first. The MES lookup below
                // runs only when that result is null, which includes a failure swallowed under
                // IgnoreThrow, or its Value is blank.
                DebugTerminal.Send($"Query : {materialResult?.Name} | Time : {materialResult?.GetMs}ms");
                if (string.IsNullOrWhiteSpace(materialResult?.Value))
                {
                    StringResult materialDescriptionResult = await GetWipMaterialName(wipResult.Material);
                    DebugTerminal.Send($"Query : {materialDescriptionResult?.Name} | Time : {materialDescriptionResult?.GetMs}ms");
                    materialResult = materialDescriptionResult;
                }

                // Description takes the value of whichever lookup was used last; when the SQL
                // Server lookup was empty and the MES fallback was swallowed as null, Description
                // is null.
                unitInfo.Description = materialResult?.Value;
            }

            // If mama record exists
            if (!string.IsNullOrWhiteSpace(mamaResult?.UnitId))
            {
                // Separator that joins the WIP and MAMA values into one display string, for
                // example "(WIP) A1 | (MAMA) B2".
                const string descSplit = " | ";

                // Same two-step name lookup as in the WIP block, SQL Server first and MES as
                // fallback, but for the MAMA material.
                StringResult materialResult = await GetProductAnalyseMaterialName(mamaResult.Material);
                DebugTerminal.Send($"Query : {materialResult?.Name} | Time : {materialResult?.GetMs}ms");

                if (string.IsNullOrWhiteSpace(materialResult?.Value))
                {
                    StringResult materialDescriptionResult = await GetWipMaterialName(mamaResult.Material);
                    DebugTerminal.Send($"Query : {materialDescriptionResult?.Name} | Time : {materialDescriptionResult?.GetMs}ms");
                    materialResult = materialDescriptionResult;
                }

                // Both sources are shown side by side only when a WIP record exists and its result
                // is not None. A WIP record with result None is treated like no WIP record, and
                // the MAMA values then replace the WIP ones set earlier.
                if (!string.IsNullOrWhiteSpace(wipResult?.UnitId) && wipResult.Result != UnitResult.None)
                {
                    // The WIP material name is fetched again for the combined description, so on
                    // this path the WIP name lookup, with its fallback, runs a second time.
                    StringResult wipMaterialResult = await GetProductAnalyseMaterialName(wipResult.Material);
                    DebugTerminal.Send($"Query : {wipMaterialResult?.Name} | Time : {wipMaterialResult?.GetMs}ms");

                    if (string.IsNullOrWhiteSpace(wipMaterialResult?.Value))
                    {
                        StringResult materialDescriptionResult = await GetWipMaterialName(wipResult.Material);
                        DebugTerminal.Send($"Query : {materialDescriptionResult?.Name} | Time : {materialDescriptionResult?.GetMs}ms");
                        wipMaterialResult = materialDescriptionResult;
                    }

                    // Each field keeps both source labels even when a value is empty; for example,
                    // a blank WIP material with MAMA material 123 gives "(WIP)  | (MAMA) 123".
                    unitInfo.Description = $"(WIP) {wipMaterialResult?.Value}{descSplit}(MAMA) {materialResult?.Value}";
                    unitInfo.UnitIdType = $"(WIP) {wipResult.UnitIdType}{descSplit}(MAMA) {mamaResult.UnitIdType}";
                    unitInfo.Material = $"(WIP) {wipResult.Material}{descSplit}(MAMA) {mamaResult.Material}";
                    // UnitLocation values are combined with bitwise OR, so a historical WIP record
                    // that also exists in MAMA carries both the WipMama and WipHistory flags.
                    unitInfo.Location = wipResult.IsHistory ? UnitLocation.WipMama | UnitLocation.WipHistory : UnitLocation.WipMama;
                }
                else
                {
                    // MAMA-only location. This overwrites the Location, Material, UnitIdType and
                    // Description that the WIP block set when the WIP result was None.
                    unitInfo.Location = UnitLocation.Mama;
                    unitInfo.Material = mamaResult.Material;
                    unitInfo.UnitIdType = mamaResult.UnitIdType;
                    unitInfo.Description = materialResult?.Value;
                }

                // Merge MAMA lock
                if (unitInfo.LockInfo != null)
                {
                    // A WIP lock already found keeps its own data and gains the MAMA comment
                    // appended after " | ". An empty MAMA comment appends nothing, and a null WIP
                    // comment plus MAMA text x gives " | x".
                    unitInfo.LockInfo.LockComment += string.IsNullOrEmpty(mamaResult.LockComment) ? string.Empty : $" | {mamaResult.LockComment}";
                }
                else
                {
                    // Without a WIP lock, a LockInfo is built from the MAMA fields whenever a MAMA
                    // record exists, even if its LockId and LockComment are empty. A non-null
                    // LockInfo therefore does not by itself mean the unit is locked.
                    unitInfo.LockInfo = new LockInfo
                    {
                        LockComment = mamaResult.LockComment,
                        LockId = mamaResult.LockId
                    };
                }
            }

            #endregion

            #region Second Query

            // Gets build info
            ArrayResult<BuildInfo> buildResult = await GetBuildInfo(unitId);
            DebugTerminal.Send($"Query : {buildResult?.Name} | Time : {buildResult?.GetMs}ms");
            // The build, Eva, carrier and product analysis queries run for every non-empty id,
            // whether or not the WIP or MAMA lookups found anything.
            unitInfo.BuildInfos = buildResult?.Values;

            // Get operational state
            ArrayResult<EvaInfo> evaResult = await GetEvaInfo(unitId);
            DebugTerminal.Send($"Query : {evaResult?.Name} | Time : {evaResult?.GetMs}ms");
            // When the Eva query failed under IgnoreThrow, EvaInfo is null rather than an empty
            // list; the loop below relies on its fallback for that case.
            unitInfo.EvaInfo = evaResult?.Values;

            // One extra query per failed run, run one after another, so a unit with five failed
            // runs costs five more MES round trips. The ?? fallback keeps the loop working when
            // EvaInfo is null. Runs with other results keep FailRuns unset.
            foreach (EvaInfo run in unitInfo.EvaInfo?.Where(e => e.Result == UnitResult.Fail) ?? Enumerable.Empty<EvaInfo>())
            {
                // RunKey and RunSeq come from the KEY and SEQ columns of this run and, together
                // with the unit id, select the failed test steps belonging to it.
                ArrayResult<EvaTestRunInfo> evaFailTestInfoResult = await GetEvaFailTestRunInfo(unitId, run.RunKey, run.RunSeq);
                DebugTerminal.Send($"Query : {evaFailTestInfoResult?.Name} | Time : {evaFailTestInfoResult?.GetMs}ms");
                run.FailRuns = evaFailTestInfoResult?.Values;
            }

            // GetCarrierSubUnitInfo reads only the first row its query returns, so at most one
            // carrier position ends up in CarrierUnitInfo.
            CarrierSubUnitInfo subUnitResult = await GetCarrierSubUnitInfo(unitId);
            DebugTerminal.Send($"Query : {subUnitResult?.Name} | Time : {subUnitResult?.GetMs}ms");
            unitInfo.CarrierUnitInfo = subUnitResult;

            // Apart from the material-name lookups, this is the only SQL Server query in the
            // chain, so it waits on the product-analysis semaphore rather than the MES one.
            ArrayResult<ProductAnalyzeInfo> productAnalyzeInfoArray = await GetProductAnalyseInfo(unitId);
            DebugTerminal.Send($"Query : {productAnalyzeInfoArray?.Name} | Time : {productAnalyzeInfoArray?.GetMs}ms");
            unitInfo.ProductAnalyzeInfo = productAnalyzeInfoArray?.Values;

            #endregion

            // Stamped after every sub-query, so the total time logged next includes all sequential
            // round trips and any semaphore waits between them.
            unitInfo.SetEndTime();

            DebugTerminal.Send($"Query : {unitInfo.Name} | Time : {unitInfo.GetMs}ms");

            return unitInfo;
        }

        /// <summary>
        /// Возвращает предыдущий UnitId указанного юнита.
        /// </summary>
        /// <param name="unitId">UnitId текущего юнита, для которого необходимо найти предыдущий.</param>
        /// <returns>
        /// Строка с UnitId предыдущего юнита. Если предыдущий юнит отсутствует — null.
        /// </returns>
        public async Task<StringResult> GetBeforeUnitId(string unitId)
        {
            // The placeholder map goes to QuerySelector.Get and the returned string becomes the
            // command text; no parameters are added to the command. This call runs before the try
            // block, so a failure here is not covered by the IgnoreThrow handling below.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "BeforeUnitId",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            // Created outside the delegate and captured by it, so the same instance is filled
            // inside ExecuteMesQuery and returned through it.
            StringResult rtn = new() { Name = "Before UnitId query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);

                        // Only the first row is read and any further rows are ignored. With no
                        // row, RawValue stays unset and the object is still returned, not null.
                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            // The column value is stored as the raw object, so a NULL column
                            // arrives as DBNull rather than as an empty string.
                            rtn.RawValue = reader["UNIT_ID_IN"];
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                // Catches everything that escapes ExecuteMesQuery, including
                // OperationCanceledException from a cancelled token. With IgnoreThrow set, such an
                // error becomes a null result just like a database error.
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Возвращает следующий UnitId указанного юнита, исключая значение предыдущего UnitId.
        /// </summary>
        /// <param name="unitId">UnitId текущего юнита, для которого необходимо получить следующий.</param>
        /// <param name="beforeUnitId">UnitId, который считается предыдущим и исключается из результата (необязательный параметр).</param>
        /// <returns>
        /// Строка с UnitId следующего юнита. Если следующий юнит отсутствует или совпадает с <paramref name="beforeUnitId"/> — null.
        /// </returns>
        public async Task<StringResult> GetAfterUnitId(string unitId, string beforeUnitId = null)
        {
            // Unlike the other query methods, the QuerySelector.Get call sits inside the try, so a
            // failure while building the SQL text is also subject to the ThrowInfo and IgnoreThrow
            // flags.
            try
            {
                // Whitespace-only before ids are normalised to null and then to an empty string
                // below, so "  " and null produce the same placeholder value.
                if (string.IsNullOrWhiteSpace(beforeUnitId))
                    beforeUnitId = null;

                string qry = QuerySelector.Get(
                    "DefaultQueries",
                    "AfterUnitId",
                    new Dictionary<string, string>
                    {
                        { ":unitId", unitId },
                        { ":beforeId", beforeUnitId ?? string.Empty },
                    });

                StringResult rtn = new() { Name = "After UnitId query" };

                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);

                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            // Reads UNIT_ID_OUT from the first row. This method does nothing with
                            // beforeUnitId except place it in the query text, so any exclusion of
                            // that id happens in the SQL itself.
                            rtn.RawValue = reader["UNIT_ID_OUT"];
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Возвращает информацию о <see cref="WipInfo">юните</see> используя указанный <paramref name="unitId"/>.
        /// Данные о юните берутся из MES системы.
        /// </summary>
        public async Task<WipInfo> GetWipInfo(string unitId)
        {
            // Built before the try block, so an error from QuerySelector.Get propagates regardless
            // of IgnoreThrow; the same holds for every following method except GetAfterUnitId.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "WipInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            WipInfo rtn = new() { Name = "WipInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);

                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            // Only the first row fills the object. Text columns go through
                            // ToString, so NULL becomes an empty string, while date columns are
                            // checked with IsDBNull first because GetDateTime throws on a NULL
                            // value.
                            rtn.Order = reader["ORDER_INFO"].ToString();
                            rtn.OrderTerminated = !reader.IsDBNull(reader.GetOrdinal("ORDER_TERM"))
                                                      ? reader.GetDateTime(reader.GetOrdinal("ORDER_TERM"))
                                                      : null;
                            rtn.UnitId = reader["UNIT_ID"].ToString();
                            rtn.LockId = reader["LOCK_ID"].ToString();
                            rtn.SubsetId = reader["SUBSET_ID"].ToString();
                            rtn.Process = reader["PROCESS"].ToString();
                            rtn.UnitIdType = reader["ID_TYPE"].ToString();
                            rtn.Material = reader["MATERIAL"].ToString();
                            rtn.Equipment = reader["EQUIPMENT"].ToString();
                            rtn.Station = reader["STATION"].ToString();
                            rtn.StationDescription = reader["DESC_SHORT"].ToString();

                            // The four result columns are read as text and passed in this order to
                            // Converters.ResArrayToUnitState, whose UnitResult GetUnitInfo later
                            // maps to a location.
                            string res1 = reader["CHECKIN"].ToString();
                            string res2 = reader["FAIL"].ToString();
                            string res3 = reader["YIELD"].ToString();
                            string res4 = reader["LOSS"].ToString();

                            rtn.Result = Converters.ResArrayToUnitState(res1, res2, res3, res4);
                            rtn.Created = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                              : null;
                            rtn.Updated = !reader.IsDBNull(reader.GetOrdinal("UPDATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("UPDATED"))
                                              : null;
                            rtn.OrderLockId = reader["ORDER_LOCK_DESC"].ToString();
                            // Exact, case-sensitive comparison: only the string "TRUE" sets
                            // IsHistory, so "true", "1" or NULL all give false.
                            rtn.IsHistory = reader["IS_HISTORY"].ToString() == "TRUE";
                        }

                        // Stamped whether or not a row was found; an empty result keeps UnitId
                        // null, which GetUnitInfo reads as a missing WIP record.
                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Асинхронно получает информацию о блокировке WIP по идентификатору блокировки.
        /// </summary>
        /// <param name="lockId">Идентификатор WIP лока.</param>
        /// <returns>
        /// Объект <see cref="LockInfo"/>, содержащий информацию о WIP локе,  
        /// включая текущего и предыдущего администратора, действия и комментарии.  
        /// Если запись не найдена, возвращается объект без данных.
        /// </returns>
        /// <remarks>
        /// Метод выполняет запрос к MES через <see cref="ExecuteMesQuery"/> с использованием SQL  
        /// из файла <c>DefaultQueries.sql</c> (ключ: <c>"WipLockInfo"</c>).  
        /// Возвращаемые поля:  
        /// - <c>JOB</c> → <see cref="LockInfo.Order"/>  
        /// - <c>LOCK_DESCRIPT</c> → <see cref="LockInfo.LockId"/>  
        /// - <c>OPERATOR</c> → <see cref="LockInfo.LockOperator"/>  
        /// - <c>USER_COMMENT</c> → <see cref="LockInfo.LockComment"/>  
        /// - <c>UNIT_ID_IN</c> → <see cref="LockInfo.LockFrom"/>  
        /// - <c>CREATED</c> → <see cref="LockInfo.LockCreated"/>  
        /// - <c>DELETED</c> → <see cref="LockInfo.LockDeleted"/>  
        /// - <c>UNLOCK_OPERATOR</c> → <see cref="LockInfo.UnlockOperator"/>  
        /// - <c>UNLOCK_USER_COMMENT</c> → <see cref="LockInfo.UnlockComment"/>  
        /// При возникновении <see cref="Exception"/> выводится сообщение в лог,  
        /// и метод возвращает <c>null</c>, либо пробрасывает исключение, если <c>DebugTerminal.IgnoreThrow</c> установлен в <c>false</c>.
        /// </remarks>
        public async Task<LockInfo> GetWipLockInfo(string lockId)
        {
            // Keyed by the lock id, which GetUnitInfo takes from WipInfo.LockId, rather than by
            // the unit id.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "WipLockInfo",
                new Dictionary<string, string>
                {
                    { ":lockId", lockId },
                });

            LockInfo rtn = new() { Name = "LockInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);

                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            // Text columns become empty strings when NULL. Only CREATED and
                            // DELETED are null-checked, because they are read with GetDateTime.
                            rtn.Order = reader["JOB"].ToString();
                            rtn.LockId = reader["LOCK_DESCRIPT"].ToString();
                            rtn.LockOperator = reader["OPERATOR"].ToString();
                            rtn.LockComment = reader["USER_COMMENT"].ToString();
                            rtn.LockFrom = reader["UNIT_ID_IN"].ToString();
                            rtn.LockCreated = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                                  ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                                  : null;
                            rtn.LockDeleted = !reader.IsDBNull(reader.GetOrdinal("DELETED"))
                                                  ? reader.GetDateTime(reader.GetOrdinal("DELETED"))
                                                  : null;
                            rtn.UnlockOperator = reader["UNLOCK_OPERATOR"].ToString();
                            rtn.UnlockComment = reader["UNLOCK_USER_COMMENT"].ToString();
                            rtn.SetEndTime();
                        }

                        // When no row matches, the object is returned with only its Name set, so a
                        // missing lock and an empty lock are both non-null here; GetUnitInfo then
                        // appends any MAMA comment to it.
                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает от базы данных информацию о выполненых тестах юнита.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{EvaInfo}"/>, содержащий данные о результатах проверки, включая дату проверки,
        /// тип идентификатора, партномер, результат проверки, тестплан и версию тестплана, 
        /// имя тестовой станции, оболочка теста, версия оболочки, тип оболочки, заказ, ключ проверки и порядковый номер проверки.   
        /// Если запись не найдена, возвращается пустой.
        /// </returns>
        public async Task<ArrayResult<EvaInfo>> GetEvaInfo(string unitId)
        {
            // Loads every test run recorded for the unit; each row becomes one EvaInfo in the
            // returned array.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "EvaInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            ArrayResult<EvaInfo> rtn = new() { Name = "EvaInfo query array" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        // Rows are appended in the order the query returns them. Nothing here
                        // sorts or removes duplicates, so duplicate rows become duplicate entries.
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // RUNID is stored as UnitId. KEY and SEQ, kept as RunKey and RunSeq,
                            // are the values GetUnitInfo later passes to GetEvaFailTestRunInfo to
                            // select this run's failed steps.
                            EvaInfo subRow = new()
                            {
                                Name = "EvaInfo",
                                UnitId = reader["RUNID"].ToString(),
                                RunDate = !reader.IsDBNull(reader.GetOrdinal("RUN_DATE"))
                                              ? reader.GetDateTime(reader.GetOrdinal("RUN_DATE"))
                                              : null,
                                UnitIdType = reader["ID_TYPE"].ToString(),
                                Material = reader["MATERIAL"].ToString(),
                                Result = Converters.StringToUnitResult(reader["RESULT"].ToString()),
                                TestPlan = reader["TESTPLAN"].ToString(),
                                TestPlanVersion = reader["TESTPLAN_VERSION"].ToString(),
                                Station = reader["STATION"].ToString(),
                                TestSoftware = reader["TSW"].ToString(),
                                TestSoftwareVersion = reader["TSW_VERSION"].ToString(),
                                TestSoftwareType = reader["TSW_TYPE"].ToString(),
                                Order = reader["JOB"].ToString(),
                                RunKey = reader["KEY"].ToString(),
                                RunSeq = reader["SEQ"].ToString(),
                            };

                            // Each row gets its own end stamp as it is read, and the array gets
                            // one after the last row, so the array's time covers the whole read.
                            subRow.SetEndTime();
                            rtn.Values.Add(subRow);
                        }

                        rtn.SetEndTime();

                        // An empty result set still returns the array object with no values, which
                        // differs from the null returned after a swallowed exception.
                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает от базы данных информацию о выполненых тестах из истории юнита.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{EvaInfo}"/>, содержащий данные о результатах проверки, включая дату проверки,
        /// тип идентификатора, партномер, результат проверки, тестплан и версию тестплана, 
        /// имя тестовой станции, оболочка теста, версия оболочки, тип оболочки, заказ, ключ проверки и порядковый номер проверки.   
        /// Если запись не найдена, возвращается пустой.
        /// </returns>
        public async Task<ArrayResult<EvaInfo>> GetEvaInfoHistory(string unitId)
        {
            // Same row mapping as GetEvaInfo but for the EvaInfoHistory query. Here the test plan
            // version column is TESTPLAN_VER, not TESTPLAN_VERSION, so column names cannot be
            // copied between the two methods unchanged.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "EvaInfoHistory",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            ArrayResult<EvaInfo> rtn = new() { Name = "EvaInfoHistory query array" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        // Rows are added to rtn.Values, so ArrayResult must already hold a list;
                        // nothing in this method creates one.
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            EvaInfo subRow = new()
                            {
                                Name = "EvaInfo",
                                UnitId = reader["RUNID"].ToString(),
                                RunDate = !reader.IsDBNull(reader.GetOrdinal("RUN_DATE"))
                                              ? reader.GetDateTime(reader.GetOrdinal("RUN_DATE"))
                                              : null,
                                UnitIdType = reader["ID_TYPE"].ToString(),
                                Material = reader["MATERIAL"].ToString(),
                                Result = Converters.StringToUnitResult(reader["RESULT"].ToString()),
                                TestPlan = reader["TESTPLAN"].ToString(),
                                TestPlanVersion = reader["TESTPLAN_VER"].ToString(),
                                Station = reader["STATION"].ToString(),
                                TestSoftware = reader["TSW"].ToString(),
                                TestSoftwareVersion = reader["TSW_VERSION"].ToString(),
                                TestSoftwareType = reader["TSW_TYPE"].ToString(),
                                Order = reader["JOB"].ToString(),
                                RunKey = reader["KEY"].ToString(),
                                RunSeq = reader["SEQ"].ToString(),
                            };

                            subRow.SetEndTime();
                            rtn.Values.Add(subRow);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает от базы данных информацию о выполненых тестах юнита.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <param name="key">Идентификатор сессии юнита.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{EvaTestRunInfo}"/>, содержащий данные о результатах проверки, включая переопределенный символьный идентификатор,
        /// порядковый идентификатор, описание теста, цифровое значение результата теста, минимальное и максимальное допустимое значение, 
        /// результат теста, тип результата, атрибут и текстовый контент.  
        /// Если запись не найдена, возвращается пустой.
        /// </returns>
        public async Task<ArrayResult<EvaTestRunInfo>> GetEvaTestRunInfo(string unitId, string key, string seq)
        {
            // Selects a single run by unit id plus its key and seq, the same triple GetUnitInfo
            // passes to the fail-only variant below.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "EvaTestRunInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                    { ":key", key },
                    { ":seq", seq },
                });

            ArrayResult<EvaTestRunInfo> rtn = new() { Name = "EvaTestRunInfo query array" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // Numeric columns use float.NaN instead of null when NULL. NaN
                            // compares false with every value, itself included, so checks for a
                            // missing limit must use float.IsNaN rather than ==.
                            EvaTestRunInfo sub = new()
                            {
                                Name = "EvaTestRunInfo",
                                Sequence = reader["ORDER_ID"].ToString(),
                                SubSequence = reader["SUB_ORDER_ID"].ToString(),
                                Id = reader["TEST_ID"].ToString(),
                                Description = reader["DESCRIPTION"].ToString(),
                                Value = !reader.IsDBNull(reader.GetOrdinal("VALUE"))
                                            ? reader.GetFloat(reader.GetOrdinal("VALUE"))
                                            : float.NaN,
                                MinValue = !reader.IsDBNull(reader.GetOrdinal("MIN_VAL"))
                                               ? reader.GetFloat(reader.GetOrdinal("MIN_VAL"))
                                               : float.NaN,
                                MaxValue = !reader.IsDBNull(reader.GetOrdinal("MAX_VAL"))
                                               ? reader.GetFloat(reader.GetOrdinal("MAX_VAL"))
                                               : float.NaN,
                                Result = Converters.StringToUnitResult(reader["RESULT"].ToString()),
                                ValueType = reader["VALUE_TYPE"].ToString(),
                                Attribute = reader["ATTRIBUTE"].ToString(),
                                TextInfo = reader["TEST_TEXTINFO"].ToString(),
                            };

                            sub.SetEndTime();
                            rtn.Values.Add(sub);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает от базы данных информацию о провальных тестах юнита.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <param name="key">Идентификатор сессии юнита.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{EvaTestRunInfo}"/>, содержащий данные о результатах проверки, включая переопределенный символьный идентификатор,
        /// порядковый идентификатор, описание теста, цифровое значение результата теста, минимальное и максимальное допустимое значение, 
        /// результат теста, тип результата, атрибут и текстовый контент.  
        /// Если запись не найдена, возвращается пустой.
        /// </returns>
        public async Task<ArrayResult<EvaTestRunInfo>> GetEvaFailTestRunInfo(string unitId, string key, string seq)
        {
            // Same mapping as GetEvaTestRunInfo but with the EvaFailTestRunInfo query key.
            // GetUnitInfo calls it once for every run whose result is Fail.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "EvaFailTestRunInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                    { ":key", key },
                    { ":seq", seq },
                });

            // Shares its Name text with GetEvaTestRunInfo, so both appear identically in the debug
            // log.
            ArrayResult<EvaTestRunInfo> rtn = new() { Name = "EvaTestRunInfo query array" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            EvaTestRunInfo sub = new()
                            {
                                Name = "EvaTestRunInfo",
                                Sequence = reader["ORDER_ID"].ToString(),
                                SubSequence = reader["SUB_ORDER_ID"].ToString(),
                                Id = reader["TEST_ID"].ToString(),
                                Description = reader["DESCRIPTION"].ToString(),
                                Value = !reader.IsDBNull(reader.GetOrdinal("VALUE"))
                                            ? reader.GetFloat(reader.GetOrdinal("VALUE"))
                                            : float.NaN,
                                MinValue = !reader.IsDBNull(reader.GetOrdinal("MIN_VAL"))
                                               ? reader.GetFloat(reader.GetOrdinal("MIN_VAL"))
                                               : float.NaN,
                                MaxValue = !reader.IsDBNull(reader.GetOrdinal("MAX_VAL"))
                                               ? reader.GetFloat(reader.GetOrdinal("MAX_VAL"))
                                               : float.NaN,
                                Result = Converters.StringToUnitResult(reader["RESULT"].ToString()),
                                ValueType = reader["VALUE_TYPE"].ToString(),
                                Attribute = reader["ATTRIBUTE"].ToString(),
                                TextInfo = reader["TEST_TEXTINFO"].ToString(),
                            };

                            sub.SetEndTime();
                            rtn.Values.Add(sub);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает от базы данных текстовую переменную юнита.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <param name="key">Идентификатор сессии юнита.</param>
        /// <returns>
        /// Объект <see cref="StringResult"/>, содержащий данные о результатах проверки, включая текстовые данные установленные в авто тесте.  
        /// Если запись не найдена, возвращается пустой.
        /// </returns>
        public async Task<StringResult> GetEvaGlobalTextInfo(string unitId, string key, string seq)
        {
            // Takes the same unit, key and seq triple as the run queries but reads a single text
            // value from the first row.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "EvaGlobalTextInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                    { ":key", key },
                    { ":seq", seq },
                });

            StringResult rtn = new() { Name = "EvaGlobalTextInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            // Converted with ToString before storing, so, unlike the other
                            // StringResult queries, a NULL arrives here as an empty string rather
                            // than DBNull.
                            rtn.RawValue = reader["TXT_INFO"].ToString();
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Извлекает от базы данных информацию о имени партномера по его номеру.
        /// </summary>
        /// <param name="material">Номер партномера по которому будет извлекаться информация.</param>
        /// <returns>
        /// Объект <see cref="StringResult"/>, содержащий обнаруженную строчную информацию.
        /// Если запись не найдена, значение остаётся пустым.
        /// </returns>
        public async Task<StringResult> GetWipMaterialName(string material)
        {
            // The material number is passed under :num. GetUnitInfo uses this MES lookup only as
            // the fallback after the SQL Server name lookup returns nothing.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "WipMaterialName",
                new Dictionary<string, string>
                {
                    { ":num", material },
                });

            StringResult rtn = new() { Name = "WipMaterialName query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            // The raw object is stored, so a NULL name gives DBNull in RawValue,
                            // and a missing row leaves RawValue unset.
                            rtn.RawValue = reader["MATERIAL_NAME"];
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Извлекает от базы данных информацию о имени партномера по его номеру.
        /// </summary>
        /// <param name="material">Номер партномера по которому будет извлекаться информация.</param>
        /// <returns>
        /// Объект <see cref="StringResult"/>, содержащий обнаруженную строчную информацию.
        /// Если запись не найдена, значение остаётся пустым.
        /// </returns>
        public async Task<StringResult> GetProductAnalyseMaterialName(string material)
        {
            // Same :num placeholder and MATERIAL_NAME column as the MES version, but the query
            // goes through ExecuteProductAnalyseQuery and its own semaphore.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "PaMaterialName",
                new Dictionary<string, string>
                {
                    { ":num", material },
                });

            StringResult rtn = new() { Name = "ProductAnalyseMaterialName query" };

            try
            {
                return await ExecuteProductAnalyseQuery(
                    async cmd =>
                    {
                        using SqlDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        // First row only. If the material is unknown the result keeps no value,
                        // and GetUnitInfo then falls back to GetWipMaterialName.
                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            rtn.RawValue = reader["MATERIAL_NAME"];
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Извлекает от базы данных информацию о юните по его идентификатору.
        /// </summary>
        /// <param name="unitId">Идентификатор юнита, по которому будет извлекаться информация.</param>
        /// <returns>
        /// Объект <see cref="MamaInfo"/>, содержащий обнаруженную историческую информацию о юните.
        /// Если запись не найдена, возвращается объект без данных.
        /// </returns>
        public async Task<MamaInfo> GetMamaInfo(string unitId)
        {
            // Reads at most one MAMA row for the unit; whether its UnitId is blank decides in
            // GetUnitInfo whether the MAMA branch runs at all.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "MamaInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            MamaInfo rtn = new() { Name = "MamaInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            rtn.UnitId = reader["UNIT_ID"].ToString();
                            rtn.UnitIdType = reader["UNIT_ID_TYPE"].ToString();
                            rtn.Material = reader["MATERIAL"].ToString();
                            // LockId and LockComment are kept as text; GetUnitInfo either copies
                            // them into a new LockInfo or appends the comment to the WIP lock.
                            rtn.LockId = reader["LOCK_ID"].ToString();
                            rtn.LockComment = reader["LOCK_COMMENT"].ToString();
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает информацию о билдах юнита из базы данных MES по его уникальному идентификатору.
        /// Использует SQL-запрос из <c>DefaultQueries.sql</c> (ключ: <c>"BuildInfo"</c>) и возвращает список строк
        /// в виде объекта <see cref="ArrayResult{BuildInfo}"/>.
        /// </summary>
        /// <param name="unitId">Глобальный идентификатор юнита.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{BuildInfo}"/>, содержащий список записей о билдах юнита:
        /// - <c>BUILD_TYPE</c> → <see cref="BuildInfo.Type"/>  
        /// - <c>UNIT_ID</c> → <see cref="BuildInfo.UnitId"/>  
        /// - <c>UNIT_ID_TYPE</c> → <see cref="BuildInfo.UnitIdType"/>  
        /// - <c>CREATED</c> → <see cref="BuildInfo.Created"/>  
        /// - <c>REMOVED</c> → <see cref="BuildInfo.Removed"/>  
        /// - <c>UPDATED</c> → <see cref="BuildInfo.Updated"/>  
        /// - <c>MATERIAL</c> → <see cref="BuildInfo.Material"/>  
        /// - <c>DESCRIPTION</c> → <see cref="BuildInfo.Description"/>  
        /// Если запрос не вернул данных, возвращается пустой массив.
        /// </returns>
        /// <remarks>
        /// В случае возникновения <see cref="Exception"/> выводится сообщение в терминал,  
        /// и метод возвращает <c>null</c>, либо пробрасывает исключение, если <c>DebugTerminal.IgnoreThrow</c> установлен в <c>false</c>.
        /// </remarks>
        public async Task<ArrayResult<BuildInfo>> GetBuildInfo(string unitId)
        {
            // Returns every build row linked to the unit; an empty array means the query found
            // none, while null means an exception was swallowed.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "BuildInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            ArrayResult<BuildInfo> rtn = new() { Name = "BuildInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // BUILD_TYPE is converted through Converters.StringToBuildType. The
                            // three date columns are null-checked because GetDateTime throws on
                            // NULL.
                            BuildInfo sub = new()
                            {
                                Name = "BuildInfo",
                                Type = Converters.StringToBuildType(reader["BUILD_TYPE"].ToString()),
                                UnitId = reader["UNIT_ID"].ToString(),
                                UnitIdType = reader["UNIT_ID_TYPE"].ToString(),
                                Created = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                              : null,
                                Removed = !reader.IsDBNull(reader.GetOrdinal("REMOVED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("REMOVED"))
                                              : null,
                                Updated = !reader.IsDBNull(reader.GetOrdinal("UPDATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("UPDATED"))
                                              : null,
                                Material = reader["MATERIAL"].ToString(),
                                Description = reader["DESCRIPTION"].ToString(),
                            };

                            sub.SetEndTime();
                            rtn.Values.Add(sub);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Извлекает информацию о субюнита (носителе) по его идентификатору юнита из базы данных MES.
        /// </summary>
        /// <param name="unitId">Идентификатор юнита.</param>
        /// <returns>
        /// Объект <see cref="CarrierSubUnitInfo"/>, содержащий информацию о субюните и его расположении.
        /// Если запись не найдена, возвращается объект без данных.
        /// </returns>
        public async Task<CarrierSubUnitInfo> GetCarrierSubUnitInfo(string unitId)
        {
            // Uses the CarrierInfo query key and keeps only the first row, whereas GetCarriersInfo
            // reads every row of the CarriersInfo query.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "CarrierInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            CarrierSubUnitInfo rtn = new() { Name = "Carrier SubUnitInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            // SUBUNIT_ID fills UnitId. This query does not set UnitIdType, unlike
                            // GetCarrierSubUnitsInfo, so that property stays at its initial value
                            // here.
                            rtn.UnitId = reader["SUBUNIT_ID"].ToString();
                            rtn.CarrierId = reader["CAR_ID"].ToString();
                            rtn.CarrierIdType = reader["CAR_ID_TYPE"].ToString();
                            rtn.Position = reader["POS_ID"].ToString();
                            rtn.Created = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                              : null;
                            rtn.Deleted = !reader.IsDBNull(reader.GetOrdinal("DELETED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("DELETED"))
                                              : null;
                        }

                        rtn.SetEndTime();
                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает от базы данных информацию о юните в носителе.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{CarrierInfo}"/>, содержащий данные о модулях, включая дату создания, дату удаления, тип носителя,
        /// флаг удаления, лок, максимальную ёмкость, фактическую ёмкость, положение, краткое описание носителя, полное описание носителя, id локации, идентификатор поставщика, статус, счётчик использований.   
        /// Если запись не найдена, возвращается пустой.
        /// </returns>
        public async Task<ArrayResult<CarrierInfo>> GetCarriersInfo(string unitId)
        {
            // Reads every carrier row for the unit into a list, with more columns than
            // GetCarrierSubUnitInfo.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "CarriersInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            ArrayResult<CarrierInfo> rtn = new() { Name = "CarrierInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // Deleted comes from DELETED_DATE here, not DELETED as in the other
                            // carrier queries. HasDeleted is true only when the text parses as a
                            // boolean and is true, case-insensitively, so "Y" or "1" give false.
                            // Capacities and use count become null when the text is empty or not
                            // an integer; "12" gives 12 and NULL gives null.
                            CarrierInfo sub = new()
                            {
                                Name = "CarrierInfo",
                                UnitId = reader["SUBUNIT_ID"].ToString(),
                                CarrierId = reader["CAR_ID"].ToString(),
                                CarrierIdType = reader["CAR_ID_TYPE"].ToString(),
                                Position = reader["POS_ID"].ToString(),
                                Created = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                              : null,
                                Deleted = !reader.IsDBNull(reader.GetOrdinal("DELETED_DATE"))
                                              ? reader.GetDateTime(reader.GetOrdinal("DELETED_DATE"))
                                              : null,
                                CarrierType = reader["CAR_TYPE"].ToString(),
                                HasDeleted = bool.TryParse(reader["HAS_DELETED"].ToString(), out bool hasDeleted) && hasDeleted,
                                LockId = reader["LOCK_DESCRIPT"].ToString(),
                                MaxCapacity = int.TryParse(reader["POS_MAX"].ToString(), out int maxCapacity) ? maxCapacity : null,
                                ActualCapacity = int.TryParse(reader["POS_ACTUAL"].ToString(), out int actualCapacity) ? actualCapacity : null,
                                ShortDescription = reader["DESCRIPTION_SHORT"].ToString(),
                                LongDescription = reader["DESCRIPTION_LONG"].ToString(),
                                LocationId = reader["LOCATION_ID"].ToString(),
                                Status = reader["STATUS"].ToString(),
                                SupplierId = reader["SUPPLIER_ID"].ToString(),
                                UseCount = int.TryParse(reader["USE_COUNTER"].ToString(), out int useCount) ? useCount : null,
                            };

                            sub.SetEndTime();
                            rtn.Values.Add(sub);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает от базы данных информацию о носителях в модуле.
        /// </summary>
        /// <param name="carrierId">Уникальный идентификатор модуля.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{CarrierSubUnitInfo}"/>, содержащий данные о носителях, включая идентификатор субюнита, тип субюнита, идентификатор модуля, тип модуля, включая дату создания, дату удаления и позицию модуля.   
        /// Если запись не найдена, возвращается пустой.
        /// </returns>
        public async Task<ArrayResult<CarrierSubUnitInfo>> GetCarrierSubUnitsInfo(string carrierId, bool isDeleted)
        {
            // isDeleted picks between two query keys; the same reader delegate below reads the
            // same columns from whichever query runs.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                isDeleted
                    ? "DeletedCarrierSubUnitInfo"
                    : "CarrierSubUnitInfo",
                new Dictionary<string, string>
                {
                    { ":carrierId", carrierId },
                });

            ArrayResult<CarrierSubUnitInfo> rtn = new() { Name = "Carrier SubUnitsInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // Dates are null-checked before GetDateTime, and text columns become
                            // empty strings on NULL, as in the single-row carrier query.
                            CarrierSubUnitInfo sub = new()
                            {
                                Name = "Carrier SubUnitInfo",
                                UnitId = reader["SUBUNIT_ID"].ToString(),
                                UnitIdType = reader["SUBUNIT_ID_TYPE"].ToString(),
                                CarrierId = reader["CAR_ID"].ToString(),
                                CarrierIdType = reader["CAR_ID_TYPE"].ToString(),
                                Position = reader["POS_ID"].ToString(),
                                Created = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                              : null,
                                Deleted = !reader.IsDBNull(reader.GetOrdinal("DELETED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("DELETED"))
                                              : null,
                            };

                            sub.SetEndTime();
                            rtn.Values.Add(sub);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает информацию о выполненных продукт аналитиках по юниту.
        /// </summary>
        /// <param name="unitId">Уникальный идентификатор юнита.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{ProductAnalyzeInfo}"/>, содержащий список записей о продукт аналитиках, включая
        /// даты, имена пользователей, названия станций, статусы и сообщения об исправлениях.  
        /// Возвращает пустой массив, если данные не найдены.
        /// </returns>
        public async Task<ArrayResult<ProductAnalyzeInfo>> GetProductAnalyseInfo(string unitId)
        {
            // Runs on SQL Server through ExecuteProductAnalyseQuery, so it is limited by the
            // product-analysis semaphore, not the MES one.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "ProductAnalyseInfo",
                new Dictionary<string, string>
                {
                    { ":unitId", unitId },
                });

            ArrayResult<ProductAnalyzeInfo> rtn = new() { Name = "ProductAnalyseInfo" };

            try
            {
                return await ExecuteProductAnalyseQuery(
                    async cmd =>
                    {
                        using SqlDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // Each row has two stages: the recording columns FullName,
                            // DetectionDate, DetectionStation, DetectedFault and Status, and the
                            // analysis columns with a 2 suffix, FullName2, Date2 and Status2, plus
                            // AnalyzeState and Message.
                            ProductAnalyzeInfo sub = new()
                            {
                                Name = "ProductAnalyseInfo",
                                RecordUser = reader["FullName"].ToString(),
                                RecordDate = !reader.IsDBNull(reader.GetOrdinal("DetectionDate"))
                                                 ? reader.GetDateTime(reader.GetOrdinal("DetectionDate"))
                                                 : null,
                                RecordStation = reader["DetectionStation"].ToString(),
                                RecordFault = reader["DetectedFault"].ToString(),
                                RecordStatus = reader["Status"].ToString(),
                                AnalyzeUser = reader["FullName2"].ToString(),
                                AnalyzeDate = !reader.IsDBNull(reader.GetOrdinal("Date2"))
                                                  ? reader.GetDateTime(reader.GetOrdinal("Date2"))
                                                  : null,
                                AnalyzeStatus = reader["Status2"].ToString(),
                                AnalyzeState = reader["AnalyzeState"].ToString(),
                                AnalyzeDescription = reader["Message"].ToString(),
                            };

                            sub.SetEndTime();
                            rtn.Values.Add(sub);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        #endregion

        #region Public order queries

        /// <summary>
        /// Асинхронно выполняет запрос к данным MES (Manufacturing Execution System)
        /// для получения подробной информации о заказе (PPlan / Order) по его идентификатору <paramref name="order"/>.
        /// </summary>
        /// <param name="order">Идентификатор PPlan.</param>
        /// <returns>
        /// Возвращает объект <see cref="OrderInfo"/>, содержащий сведения о заказе:
        /// <list type="bullet">
        /// <item><description>Идентификаторы, статусы и типы заказа.</description></item>
        /// <item><description>Информацию о материале и его версии.</description></item>
        /// <item><description>Даты и период выполнения заказа.</description></item>
        /// <item><description>Количество деталей, выходов, потерь и удалённых позиций.</description></item>
        /// </list>
        /// Если записи не найдены — возвращается объект без данных.
        /// Если выполнение запроса приводит к исключению, оно обрабатывается с проверкой флага
        /// <c>DebugTerminal.IgnoreThrow</c> — при его значении <c>true</c> исключение
        /// игнорируется и возвращается <c>null</c>, иначе проваливается выше по стеку.
        /// </returns>
        public async Task<OrderInfo> GetOrderInfo(string order)
        {
            // The order id is placed under the :jobId placeholder, the same one both phases of
            // GetOrderOperationFlow use.
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "OrderInfo",
                new Dictionary<string, string>
                {
                    { ":jobId", order },
                });

            OrderInfo rtn = new() { Name = "OrderInfo query" };

            try
            {
                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        if (await reader.ReadAsync(_cancellationToken))
                        {
                            rtn.Job = reader["JOB"].ToString();
                            rtn.JobType = reader["JOB_TYPE"].ToString();
                            rtn.OrderNumber = reader["ORDER_NUMBER"].ToString();
                            rtn.Material = reader["MATERIAL"].ToString();
                            rtn.MaterialType = reader["MATERIAL_TYPE"].ToString();
                            rtn.MaterialGroup = reader["MATERIAL_GROUP"].ToString();
                            rtn.MaterialVersion = reader["MATERIAL_VERSION"].ToString();
                            rtn.PPlan = reader["PPLAN_NAME"].ToString();
                            rtn.PPlanVersion = reader["PPLAN_VERSION"].ToString();
                            rtn.PPlanReleased = !reader.IsDBNull(reader.GetOrdinal("PPLAN_RELEASED"))
                                                    ? reader.GetDateTime(reader.GetOrdinal("PPLAN_RELEASED"))
                                                    : null;
                            // Only an exact "Y" marks the plan complete; NULL, "N" or a lowercase
                            // "y" give false.
                            rtn.PPlanComplete = reader["PPLAN_COMPLETE"].ToString() == "Y";
                            rtn.HistoryUpdated = !reader.IsDBNull(reader.GetOrdinal("HISTORY_UPDATED"))
                                                     ? reader.GetDateTime(reader.GetOrdinal("HISTORY_UPDATED"))
                                                     : null;
                            rtn.Terminated = !reader.IsDBNull(reader.GetOrdinal("TERMINATED"))
                                                 ? reader.GetDateTime(reader.GetOrdinal("TERMINATED"))
                                                 : null;
                            rtn.ProductionArea = reader["PRODUCTION_AREA"].ToString();
                            rtn.Priority = reader["PRIORITY"].ToString();
                            rtn.UserComment = reader["USER_COMMENT"].ToString();
                            rtn.CreationComplete = !reader.IsDBNull(reader.GetOrdinal("CREATION_COMPLETE"))
                                                       ? reader.GetDateTime(reader.GetOrdinal("CREATION_COMPLETE"))
                                                       : null;
                            rtn.TargetStart = !reader.IsDBNull(reader.GetOrdinal("TARGET_START"))
                                                  ? reader.GetDateTime(reader.GetOrdinal("TARGET_START"))
                                                  : null;
                            rtn.TargetEnd = !reader.IsDBNull(reader.GetOrdinal("TARGET_END"))
                                                ? reader.GetDateTime(reader.GetOrdinal("TARGET_END"))
                                                : null;
                            rtn.ProcessStart = !reader.IsDBNull(reader.GetOrdinal("PROCESS_START"))
                                                   ? reader.GetDateTime(reader.GetOrdinal("PROCESS_START"))
                                                   : null;
                            rtn.ProcessEnd = !reader.IsDBNull(reader.GetOrdinal("PROCESS_END"))
                                                 ? reader.GetDateTime(reader.GetOrdinal("PROCESS_END"))
                                                 : null;
                            // Quantities go through ToString and int.TryParse, which uses the
                            // current culture. NULL or non-integer text, for example "5.0",
                            // becomes null rather than 0, so null means unknown and not zero.
                            rtn.QtyTotal = int.TryParse(reader["QTY_TOTAL"].ToString(), out int qtyTotal)
                                               ? qtyTotal
                                               : null;
                            rtn.QtyStarted = int.TryParse(reader["QTY_STARTED"].ToString(), out int qtyStarted)
                                                 ? qtyStarted
                                                 : null;
                            rtn.QtyYield = int.TryParse(reader["QTY_YIELD"].ToString(), out int qtyYield)
                                               ? qtyYield
                                               : null;
                            rtn.QtyLoss = int.TryParse(reader["QTY_LOSS"].ToString(), out int qtyLoss)
                                              ? qtyLoss
                                              : null;
                            rtn.QtyRemoved = int.TryParse(reader["QTY_REMOVED"].ToString(), out int qtyRemoved)
                                                 ? qtyRemoved
                                                 : null;
                            rtn.QtyReceived = int.TryParse(reader["QTY_RECEIVED"].ToString(), out int qtyReceived)
                                                  ? qtyReceived
                                                  : null;
                            rtn.QtyYieldTotal = int.TryParse(reader["QTY_YIELD_TOTAL"].ToString(), out int qtyYieldTotal)
                                                    ? qtyYieldTotal
                                                    : null;
                            rtn.QtyYieldTarget = int.TryParse(reader["QTY_YIELD_TARGET"].ToString(), out int qtyYieldTarget)
                                                     ? qtyYieldTarget
                                                     : null;
                            rtn.UserStringId = reader["USER_STR_ID"].ToString();
                            rtn.LockId = reader["LOCK_ID"].ToString();
                            rtn.Created = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                              : null;
                            rtn.Updated = !reader.IsDBNull(reader.GetOrdinal("UPDATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("UPDATED"))
                                              : null;
                        }

                        // Stamped even when no order row matched; the object is then returned with
                        // only its Name set.
                        rtn.SetEndTime();

                        return rtn;
                    }, qry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Получает информацию о выполненных шагах заказа.
        /// </summary>
        /// <param name="order">Идентификатор заказа.</param>
        /// <returns>
        /// Объект <see cref="ArrayResult{OrderStep}"/>, содержащий данные о шагах заказа и переходах между ними.  
        /// Если запись не найдена, возвращается пустое значение.
        /// </returns>
        public async Task<ArrayResult<OrderStep>> GetOrderOperationFlow(string order)
        {
            string qry = QuerySelector.Get(
                "DefaultQueries",
                "OrderOperationFlow",
                new Dictionary<string, string>
                {
                    { ":jobId", order },
                });

            // rtn collects the steps and is what the first delegate returns, so after a successful
            // first phase flowBase refers to this same object.
            ArrayResult<OrderStep> rtn = new() { Name = "OrderOperationFlow query" };

            try
            {
                // Phase one loads every step of the order; phase two attaches successor links to
                // those steps. The phases are two separate ExecuteMesQuery calls, and each takes
                // and releases its own semaphore slot.
                ArrayResult<OrderStep> flowBase = await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // OrderStep gets no Name, unlike the other row types. MANDATORY equal
                            // to "N" marks a step optional; any other value, NULL included, leaves
                            // it mandatory. Counters and quantities use null for NULL or
                            // non-integer text.
                            OrderStep sub = new()
                            {
                                Job = reader["JOB"].ToString(),
                                StepIndex = int.TryParse(reader["PROCESS_STEP_ID"].ToString(), out int stepIndex)
                                                ? stepIndex
                                                : null,
                                ProcessPlan = reader["PROCESS_PLAN"].ToString(),
                                ProcessGroup = reader["PROCESS_GROUP"].ToString(),
                                StepName = reader["DESCRIPTION_SHORT"].ToString(),
                                StepId = reader["PROCESS_STEP"].ToString(),
                                StepDescription = reader["DESCRIPTION_LONG"].ToString(),
                                RepeatCounter = int.TryParse(reader["STEP_REPEAT_COUNTER"].ToString(), out int repeatCounter)
                                                    ? repeatCounter
                                                    : null,
                                SubsetCounter = int.TryParse(reader["SUBSET_COUNTER"].ToString(), out int subsetCounter)
                                                    ? subsetCounter
                                                    : null,
                                IsOptionalStep = reader["MANDATORY"]?.ToString() == "N",
                                Equipment = reader["EQUIPMENT_LIST"].ToString(),
                                ProcessStart = !reader.IsDBNull(reader.GetOrdinal("PROCESS_START"))
                                                   ? reader.GetDateTime(reader.GetOrdinal("PROCESS_START"))
                                                   : null,
                                ProcessEnd = !reader.IsDBNull(reader.GetOrdinal("PROCESS_END"))
                                                 ? reader.GetDateTime(reader.GetOrdinal("PROCESS_END"))
                                                 : null,
                                QtyYield = int.TryParse(reader["QTY_YIELD"].ToString(), out int qtyYield)
                                               ? qtyYield
                                               : null,
                                QtyCheckIn = int.TryParse(reader["QTY_CHECKIN"].ToString(), out int qtyCheckIn)
                                                 ? qtyCheckIn
                                                 : null,
                                QtyProcessStart = int.TryParse(reader["QTY_PROCESS_START"].ToString(), out int qtyProcessStart)
                                                      ? qtyProcessStart
                                                      : null,
                                QtyProcessEnd = int.TryParse(reader["QTY_PROCESS_END"].ToString(), out int qtyProcessEnd)
                                                    ? qtyProcessEnd
                                                    : null,
                                QtyLoss = int.TryParse(reader["QTY_LOSS"].ToString(), out int qtyLoss)
                                              ? qtyLoss
                                              : null,
                                QtyFail = int.TryParse(reader["QTY_FAIL"].ToString(), out int qtyFail)
                                              ? qtyFail
                                              : null,
                                QtyStartTotal = int.TryParse(reader["QTY_START_TOTAL"].ToString(), out int qtyStartTotal)
                                                    ? qtyStartTotal
                                                    : null,
                                QtyYieldTotal = int.TryParse(reader["QTY_YIELD_TOTAL"].ToString(), out int qtyYieldTotal)
                                                    ? qtyYieldTotal
                                                    : null,
                                UserStringId = reader["USER_STR_ID"].ToString(),
                                LockId = reader["LOCK_ID"].ToString(),
                                AttachId = reader["ATTACH_ID"].ToString(),
                                Created = !reader.IsDBNull(reader.GetOrdinal("CREATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("CREATED"))
                                              : null,
                                Updated = !reader.IsDBNull(reader.GetOrdinal("UPDATED"))
                                              ? reader.GetDateTime(reader.GetOrdinal("UPDATED"))
                                              : null,
                            };

                            sub.SetEndTime();
                            rtn.Values.Add(sub);
                        }

                        rtn.SetEndTime();

                        return rtn;
                    }, qry);

                // The step map query uses the same :jobId value, so it returns links only among
                // the steps of this order.
                string flowQry = QuerySelector.Get(
                    "DefaultQueries",
                    "OrderStepMap",
                    new Dictionary<string, string>
                    {
                        { ":jobId", order },
                    });

                return await ExecuteMesQuery(
                    async cmd =>
                    {
                        using OracleDataReader reader = await cmd.ExecuteReaderAsync(_cancellationToken);
                        while (await reader.ReadAsync(_cancellationToken))
                        {
                            // Declared before the initializer so the Find lambda below can compare
                            // each step with the value parsed for this row.
                            int curStep;
                            // CurrentStep and NextStep use -1 when the column is NULL or not an
                            // integer, while OrderStep indexes and quantities use null for the
                            // same case.
                            OrderStepFlow sub = new()
                            {
                                CurrentStep = int.TryParse(reader["PROCESS_STEP_ID"].ToString(), out curStep) ? curStep : -1,
                                NextStep = int.TryParse(reader["NEXT_PROCESS_STEP"].ToString(), out int nextStep) ? nextStep : -1,
                            };

                            string type = reader["SUCCESSOR_TYPE"].ToString();
                            // The SUCCESSOR_TYPE text is turned into the flow type by
                            // Converters.StringToFlowType.
                            sub.FlowType = Converters.StringToFlowType(type);

                            sub.SetEndTime();

                            // A link is attached to the first step whose StepIndex equals curStep.
                            // If no step matches, or that step's Flow list is null, the
                            // null-conditional calls drop the link without error. For example, a
                            // row with PROCESS_STEP_ID 20 and NEXT_PROCESS_STEP 30 adds a flow
                            // from 20 to 30 to step 20's Flow.
                            flowBase.Values.Find(x => x.StepIndex == curStep)?.Flow?.Add(sub);
                        }

                        // rtn and flowBase are the same object after a successful first phase, so
                        // this moves the recorded end time to cover the step-map read as well.
                        rtn.SetEndTime();

                        // The step list returned by phase one, now carrying its flows, becomes the
                        // method's result through this second ExecuteMesQuery call.
                        return flowBase;
                    }, flowQry);
            }
            catch (Exception e)
            {
                if (DebugTerminal.ThrowInfo)
                    DebugTerminal.Send("QueryException : " + e.Message);

                if (DebugTerminal.IgnoreThrow)
                    return null;

                throw;
            }
        }

        #endregion
    }
}
