-- DTJK (Oracle data source TRQSCADA, user dtjk): the restart request and the day baselines of the
-- GPRS meters. PostgreSQL dialect.
create table control (
    id integer primary key,
    threadrestartflag varchar(10),   -- '1' asks to restart the collector of thread_zcid
    thread_zcid varchar(50)
);
insert into control values (1, '0', '');

create table pgflow_total (
    rtime date,
    station_id varchar(50),
    jld_id varchar(10),
    flowtotal numeric,               -- the meter's cumulative total at the start of the day
    primary key (station_id, jld_id, rtime)
);
