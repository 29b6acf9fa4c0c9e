namespace SqlServerHealthMonitor.Tests;

/// <summary>Hand-written showplan XML used by <see cref="QueryAnalysisCoreTests"/>.</summary>
internal static class PlanXmlSamples
{
    /// <summary>
    /// Estimated plan: Hash Match (subtree 10) over a Clustered Index Scan of dbo.Orders (7, with an
    /// EQ predicate on CustomerId) and an Index Seek on dbo.Customers (1, seek on @region, with a
    /// PlanAffectingConvert warning), plus one missing-index group and one compiled parameter.
    /// </summary>
    public const string Estimated = """
        <ShowPlanXML xmlns="http://schemas.microsoft.com/sqlserver/2004/07/showplan" Version="1.564" Build="16.0.1000.6">
         <BatchSequence><Batch><Statements>
          <StmtSimple StatementText=";  SELECT o.Total, c.Name&#xD;&#xA;&#x9;FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId WHERE o.CustomerId = 42 AND c.Region = @region" StatementId="1" StatementType="SELECT" StatementSubTreeCost="10" StatementOptmLevel="FULL" CardinalityEstimationModelVersion="160">
           <QueryPlan DegreeOfParallelism="1" CompileTime="3" CompileCPU="2" CompileMemory="216">
            <MissingIndexes>
             <MissingIndexGroup Impact="85.5">
              <MissingIndex Database="[Sales]" Schema="[dbo]" Table="[Orders]">
               <ColumnGroup Usage="EQUALITY"><Column Name="[CustomerId]" ColumnId="2" /></ColumnGroup>
               <ColumnGroup Usage="INCLUDE"><Column Name="[Total]" ColumnId="3" /></ColumnGroup>
              </MissingIndex>
             </MissingIndexGroup>
            </MissingIndexes>
            <RelOp NodeId="0" PhysicalOp="Hash Match" LogicalOp="Inner Join" EstimateRows="500" EstimateIO="0" EstimateCPU="0.5" AvgRowSize="40" EstimatedTotalSubtreeCost="10">
             <OutputList>
              <ColumnReference Database="[Sales]" Schema="[dbo]" Table="[Orders]" Alias="[o]" Column="Total" />
              <ColumnReference Database="[Sales]" Schema="[dbo]" Table="[Customers]" Alias="[c]" Column="Name" />
             </OutputList>
             <Hash>
              <RelOp NodeId="1" PhysicalOp="Clustered Index Scan" LogicalOp="Clustered Index Scan" EstimateRows="500" EstimateIO="6" EstimateCPU="1" AvgRowSize="20" EstimatedTotalSubtreeCost="7">
               <OutputList><ColumnReference Database="[Sales]" Schema="[dbo]" Table="[Orders]" Alias="[o]" Column="Total" /></OutputList>
               <IndexScan Ordered="0">
                <Object Database="[Sales]" Schema="[dbo]" Table="[Orders]" Index="[PK_Orders]" Alias="[o]" />
                <Predicate>
                 <ScalarOperator>
                  <Compare CompareOp="EQ">
                   <ScalarOperator><Identifier><ColumnReference Database="[Sales]" Schema="[dbo]" Table="[Orders]" Alias="[o]" Column="CustomerId" /></Identifier></ScalarOperator>
                   <ScalarOperator><Const ConstValue="(42)" /></ScalarOperator>
                  </Compare>
                 </ScalarOperator>
                </Predicate>
               </IndexScan>
              </RelOp>
              <RelOp NodeId="2" PhysicalOp="Index Seek" LogicalOp="Index Seek" EstimateRows="1000" EstimateIO="0.5" EstimateCPU="0.5" AvgRowSize="30" EstimatedTotalSubtreeCost="1">
               <OutputList><ColumnReference Database="[Sales]" Schema="[dbo]" Table="[Customers]" Alias="[c]" Column="Name" /></OutputList>
               <Warnings><PlanAffectingConvert ConvertIssue="Seek Plan" Expression="CONVERT_IMPLICIT(nvarchar(20),[Sales].[dbo].[Customers].[Region],0)=[@region]" /></Warnings>
               <IndexScan Ordered="1" ScanDirection="FORWARD">
                <Object Database="[Sales]" Schema="[dbo]" Table="[Customers]" Index="[IX_Customers_Region]" Alias="[c]" />
                <SeekPredicates><SeekPredicateNew><SeekKeys>
                 <Prefix ScanType="EQ">
                  <RangeColumns><ColumnReference Database="[Sales]" Schema="[dbo]" Table="[Customers]" Alias="[c]" Column="Region" /></RangeColumns>
                  <RangeExpressions><ScalarOperator><Identifier><ColumnReference Column="@region" /></Identifier></ScalarOperator></RangeExpressions>
                 </Prefix>
                </SeekKeys></SeekPredicateNew></SeekPredicates>
               </IndexScan>
              </RelOp>
             </Hash>
            </RelOp>
            <ParameterList><ColumnReference Column="@region" ParameterDataType="nvarchar(20)" ParameterCompiledValue="N'West'" /></ParameterList>
           </QueryPlan>
          </StmtSimple>
         </Statements></Batch></BatchSequence>
        </ShowPlanXML>
        """;

    /// <summary>
    /// Actual plan on two threads: Sort (estimated 10 rows, 5,000 actual over 2 executions, 60/70 ms
    /// elapsed, 50/60 ms CPU) over a Clustered Index Scan (40/45 ms, 30/35 ms CPU), statement
    /// elapsed 80 ms, a 200 MB grant of which 8 MB was used.
    /// </summary>
    public const string Actual = """
        <ShowPlanXML xmlns="http://schemas.microsoft.com/sqlserver/2004/07/showplan" Version="1.564">
         <BatchSequence><Batch><Statements>
          <StmtSimple StatementText="SELECT Total FROM dbo.Orders ORDER BY Total" StatementSubTreeCost="2" StatementOptmLevel="FULL">
           <QueryPlan DegreeOfParallelism="2">
            <MemoryGrantInfo SerialDesiredMemory="200000" RequestedMemory="204800" GrantedMemory="204800" MaxUsedMemory="8192" />
            <QueryTimeStats ElapsedTime="80" CpuTime="120" />
            <RelOp NodeId="0" PhysicalOp="Sort" LogicalOp="Sort" EstimateRows="10" EstimatedTotalSubtreeCost="2" Parallel="1">
             <RunTimeInformation>
              <RunTimeCountersPerThread Thread="1" ActualRows="2400" ActualExecutions="1" ActualElapsedms="60" ActualCPUms="50" />
              <RunTimeCountersPerThread Thread="2" ActualRows="2600" ActualExecutions="1" ActualElapsedms="70" ActualCPUms="60" />
             </RunTimeInformation>
             <Sort Distinct="0">
              <RelOp NodeId="1" PhysicalOp="Clustered Index Scan" LogicalOp="Clustered Index Scan" EstimateRows="2500" EstimatedTotalSubtreeCost="0.5" Parallel="1">
               <RunTimeInformation>
                <RunTimeCountersPerThread Thread="1" ActualRows="2500" ActualExecutions="1" ActualElapsedms="40" ActualCPUms="30" ActualLogicalReads="300" />
                <RunTimeCountersPerThread Thread="2" ActualRows="2500" ActualExecutions="1" ActualElapsedms="45" ActualCPUms="35" ActualLogicalReads="320" />
               </RunTimeInformation>
               <IndexScan Ordered="0"><Object Database="[Sales]" Schema="[dbo]" Table="[Orders]" Index="[PK_Orders]" /></IndexScan>
              </RelOp>
             </Sort>
            </RelOp>
           </QueryPlan>
          </StmtSimple>
         </Statements></Batch></BatchSequence>
        </ShowPlanXML>
        """;
}
