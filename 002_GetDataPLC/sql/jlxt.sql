-- JLXT (Oracle data source orcl, user cxc): stations, metering points, loss-balance config and
-- flowmeter register, as the collector reads and writes them. PostgreSQL dialect.
create table sys_organise (
    org_id varchar(50) primary key,
    org_name varchar(100),
    parent_org_id varchar(50),
    state varchar(10),           -- '启用' when the station is in service
    plc varchar(10),             -- '1' for a PLC station
    ip varchar(200),             -- several addresses comma-separated, split into ORG_ID_0, _1…
    port varchar(100),
    nettype varchar(10),         -- '0' Ethernet (Modbus TCP), '1' GPRS
    devicetype varchar(10),      -- meter type
    readtimespan varchar(10),    -- milliseconds between passes
    tbtime varchar(10)           -- '1' asks for a clock sync
);

-- The station list as the clock-sync request clears it: ID is ORG_ID.
create view 集输站场 as
    select org_id as id, org_name as zcmc, tbtime from sys_organise;

create table rv2_baseinfo (
    id varchar(50) primary key,
    xh varchar(50),
    jld_id varchar(10),          -- the point's index inside its station
    jld_name varchar(100),
    station_name varchar(50),    -- the station's ORG_ID
    device_id varchar(10),       -- which address of a several-IP station
    plc varchar(10),
    flowmeter_type varchar(20),  -- '脉冲' for a pulse meter
    azdd varchar(100),           -- installation place, matched to 测量设备台帐.sycfdd
    readparflag varchar(10)      -- '1' asks for a parameter re-read
);

create table rv2_trans_config (
    id integer primary key,
    trans_name varchar(100),
    in_points varchar(200),      -- RV2_BASEINFO ids, comma-separated
    out_points varchar(200),
    dept_id varchar(50),
    station_id varchar(50),
    trans_type varchar(20),      -- 管线输差, 站场输差 or 自定义输差
    re_dept_id varchar(50)
);

create table 测量设备台帐 (
    clsbmc varchar(100),         -- device name
    ccbh varchar(50),            -- serial number
    clfw varchar(50),            -- range, e.g. (0～100)
    sycfdd varchar(100),         -- place of use
    zt varchar(10)               -- '在用' in use
);
